/*
 * Boots the host with default settings, gives the player two Syringes and a Feather, spawns a
 * drone, and checks the mod is enabled and the drone copied both stacks.
 */
using Xunit;

namespace SummonInheritanceFix.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadedByTheHostBindsSettingsAndADroneInheritsThePlayersItems()
        {
            Host.Boot();
            Host.Give(Host.Player, "Syringe", 2);
            Host.Give(Host.Player, "Feather");

            var drone = Host.Minion("Drone1Master", "Drone1Body");
            Host.Frames(3);

            Assert.True(ModConfig.ModEnabled.Value);
            Assert.Equal("Syringe 2, Feather 1", Host.Items(drone));
        }
    }
}
