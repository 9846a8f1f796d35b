using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiteFen.Tests
{
    public class LongActionTests
    {
        // The rules every long job rests on: Cancel on the progress form ends even an action that
        // watches only the stop token (as the map's do) with no result, and an exception of the
        // action reaches the caller as itself.
        [Fact]
        public void CancelStopsTheActionWithNoResultAndAnErrorReachesTheCaller()
        {
            using (new TestHost())
            {
                var action = new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm("Working..."), 0);
                object result = "unset";
                bool stopped = false;
                var answered = TestHost.Answer(() => result = action.Run<object>((stop, cancel, progress) =>
                {
                    stopped = stop.WaitHandle.WaitOne(10000);
                    stop.ThrowIfCancellationRequested();
                    return "finished";
                }), form =>
                {
                    ((Button)form.CancelButton).PerformClick();
                    return DialogResult.Cancel;
                });
                Assert.IsType<LongActionForm>(Assert.Single(answered));
                Assert.True(stopped);
                Assert.Null(result);

                var error = Assert.Throws<InvalidOperationException>(() =>
                    action.Run<object>((stop, cancel, progress) => { throw new InvalidOperationException("broken"); }));
                Assert.Equal("broken", error.Message);
            }
        }
    }
}
