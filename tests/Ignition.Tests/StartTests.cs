/*
 * Checks that the composition built by the shared "Program" fixture yields a main view model whose
 * gear menu and sessions grid are wired up.
 */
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

            // Assert.Same requires the menu to be the very instance that Di.One returns, not a
            // second copy.
            Assert.Same(Fixture.Di.One<GearMenuViewModel>(), main.MenuViewModel);
            var item = Assert.Single(main.MenuViewModel.MenuItems);
            Assert.Equal("Logout", item.Title); // the fixture's home holds a saved user
            Assert.NotNull(main.SessionsGrid);
        }
    }
}
