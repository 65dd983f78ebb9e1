using Deodorization.Custom;
using Xunit;

namespace Deodorization.Tests
{
    /// <summary>The WPF app's own non-visual parts (WPF itself does not run under Mono).</summary>
    public class AppTests
    {
        [Fact]
        public void TypedCommandTakesMarkupTextAsItsType()
        {
            int got = 0;
            var command = new RelayCommand<int>(n => got = n, n => n > 0);

            // CommandParameter="3" in markup arrives as the string "3".
            Assert.True(command.CanExecute("3"));
            command.Execute("3");
            Assert.Equal(3, got);
            command.Execute(4);
            Assert.Equal(4, got);
        }
    }
}
