using Ignition.Core.ViewModels;
using Xunit;

namespace Ignition.Tests
{
    [Collection("Program")]
    public class StartTests
    {
        private readonly ProgramFixture Fixture;

        public StartTests(ProgramFixture fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void CompositionYieldsMainViewModelWithGearMenuAndSessionsGrid()
        {
            var main = Fixture.Main;

            Assert.Same(Fixture.Di.One<GearMenuViewModel>(), main.MenuViewModel);
            var item = Assert.Single(main.MenuViewModel.MenuItems);
            Assert.Equal("(Connect device to log in)", item.Title);
            Assert.False(item.IsEnabled);
            Assert.NotNull(main.SessionsGrid);
        }
    }
}
