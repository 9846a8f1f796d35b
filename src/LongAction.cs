using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiteFen
{
	/// <summary>
	/// A progress form that a long action can show: it is given the stop and cancel requests and
	/// shown the latest progress.
	/// </summary>
	internal interface ILongActionForm<TInfo>
	{
		void Attach(Action stop, Action cancel);
		void ShowProgress(TInfo info);
	}

	/// <summary>
	/// Runs an action on a worker thread. The progress form is shown only when the action lasts
	/// longer than the delay; until then the UI keeps processing its messages. Stop ends the action
	/// early keeping what it found; Cancel requests stop as well, so an action that watches only the
	/// stop token ends too, and gives no result (Run returns null). An exception of the action
	/// reaches the caller.
	/// </summary>
	internal class LongAction<TForm, TInfo>
		where TForm : Form, ILongActionForm<TInfo>
		where TInfo : class, ILongActionInfo
	{
		private readonly Func<TForm> _formFactory;
		private readonly int _delay;
		private TInfo _latest;

		public LongAction(Func<TForm> formFactory, int delay)
		{
			_formFactory = formFactory;
			_delay = delay;
		}

		public T Run<T>(Func<CancellationToken, CancellationToken, IProgress<TInfo>, T> action)
		{
			using (var stop = new CancellationTokenSource())
			using (var cancel = new CancellationTokenSource())
			{
				var progress = new Progress(this);
				Task<T> task = Task.Run(() => action(stop.Token, cancel.Token, progress));

				var watch = Stopwatch.StartNew();
				while (!WaitFor(task) && watch.ElapsedMilliseconds < _delay)
					Application.DoEvents();

				if (!task.IsCompleted)
					ShowForm(task, stop, cancel);

				try
				{
					T result = task.Result;
					return cancel.IsCancellationRequested ? default(T) : result;
				}
				catch (AggregateException e)
				{
					Exception inner = e.GetBaseException();
					if (inner is OperationCanceledException)
						return default(T);
					ExceptionDispatchInfo.Capture(inner).Throw();
					throw;
				}
			}
		}

		private void ShowForm(Task task, CancellationTokenSource stop, CancellationTokenSource cancel)
		{
			Action cancelAll = () => { cancel.Cancel(); stop.Cancel(); };
			using (TForm form = _formFactory())
			using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
			{
				form.Attach(stop.Cancel, cancelAll);
				timer.Tick += (sender, e) =>
				{
					TInfo info = _latest;
					if (info != null)
						form.ShowProgress(info);
					if (task.IsCompleted)
					{
						timer.Stop();
						form.DialogResult = DialogResult.OK;
					}
				};
				timer.Start();
				form.ShowDialog(GL.ExcelWindow);
				timer.Stop();
			}
			// Closing the form any other way than by the end of the action cancels it.
			if (!task.IsCompleted && !stop.IsCancellationRequested)
				cancelAll();
			while (!WaitFor(task))
				Application.DoEvents();
		}

		// Waits a little for the task to end without throwing its exception, which Run rethrows.
		private static bool WaitFor(Task task)
		{
			return ((IAsyncResult)task).AsyncWaitHandle.WaitOne(20);
		}

		private class Progress : IProgress<TInfo>
		{
			private readonly LongAction<TForm, TInfo> _owner;

			public Progress(LongAction<TForm, TInfo> owner)
			{
				_owner = owner;
			}

			public void Report(TInfo value)
			{
				// A snapshot, since the action goes on changing the object it reports.
				_owner._latest = (TInfo)value.Copy();
			}
		}
	}

	/// <summary>
	/// The plain progress form of a long action: its message, a progress bar, Stop and Cancel.
	/// </summary>
	internal class LongActionForm : Form, ILongActionForm<ILongActionInfo>
	{
		private readonly Label _message = new Label { AutoSize = false, Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
		private readonly ProgressBar _bar = new ProgressBar { Dock = DockStyle.Top, Height = 20 };
		private readonly Button _stop = new Button { Text = "&Stop", Width = 80 };
		private readonly Button _cancel = new Button { Text = "Cancel", Width = 80 };

		public LongActionForm(string message, string title = null)
		{
			Text = title ?? "Lormevia Explorer";
			_message.Text = message ?? string.Empty;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(360, 110);
			Padding = new Padding(10);
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
			buttons.Controls.Add(_cancel);
			buttons.Controls.Add(_stop);
			Controls.Add(buttons);
			Controls.Add(_bar);
			Controls.Add(_message);
			CancelButton = _cancel;
		}

		public void Attach(Action stop, Action cancel)
		{
			_stop.Click += (sender, e) => { stop(); _stop.Enabled = false; };
			_cancel.Click += (sender, e) => { cancel(); DialogResult = DialogResult.Cancel; };
		}

		public void ShowProgress(ILongActionInfo info)
		{
			if (!string.IsNullOrEmpty(info.Message))
				_message.Text = info.Message;
			if (info.Maximum > 0)
			{
				_bar.Maximum = 1000;
				_bar.Value = (int)Math.Min(1000, info.Value * 1000 / info.Maximum);
			}
		}
	}
}
