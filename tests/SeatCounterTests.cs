/*
 * Checks the seat counter factory: without a key it gives a counter that does not apply and lets
 * an increment through, while with a key the counter applies but refuses the increment and reports
 * a maximum of 0.
 */
using Sage.ApplicationServices.UI.Desktop;
using Sage.UI.AppShell;
using Xunit;

namespace tsDesktopTasks.Tests
{
    public class SeatCounterTests
    {
        [Fact]
        public void NoKeyGivesThePassThroughCounterAndAKeyIsRefused()
        {
            IUseCounter passThru = AccountingUseCountManagerFactory.Create(null);
            Assert.False(passThru.IsApplicable());
            Assert.True(passThru.Increment());

            IUseCounter counted = AccountingUseCountManagerFactory.Create("JC");
            Assert.True(counted.IsApplicable());
            Assert.False(counted.Increment());
            Assert.Equal(0, counted.MaxCount);
        }
    }
}
