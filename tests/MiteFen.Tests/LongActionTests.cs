using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MiteFen.Tests
{
    public class LongActionTests
    {
        // The rules every long job rests on: closing the progress form with Cancel ends the action
        // with no result, and an exception of the action reaches the caller as itself.
        [Fact]
        public void CancelGivesNoResultAndAnErrorReachesTheCaller()
        {
            using (new TestHost())
            {
                var action = new LongAction<LongActionForm, ILongActionInfo>(() => new LongActionForm("Working..."), 0);
                object result = "unset";
                var answered = TestHost.Answer(() => result = action.Run<object>((stop, cancel, progress) =>
                {
                    while (true)
                    {
                        cancel.ThrowIfCancellationRequested();
                        Thread.Sleep(10);
                    }
                }), form => DialogResult.Cancel);
                Assert.IsType<LongActionForm>(Assert.Single(answered));
                Assert.Null(result);

                var error = Assert.Throws<InvalidOperationException>(() =>
                    action.Run<object>((stop, cancel, progress) => { throw new InvalidOperationException("broken"); }));
                Assert.Equal("broken", error.Message);
            }
        }
    }
}
