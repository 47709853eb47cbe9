using System.Linq;
using BoneLib.BoneMenu;
using Example;
using VelraNia;
using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class HostTests
    {
        private readonly Host host;
        public HostTests(HostFixture f) { host = f.Host; }

        [Fact]
        public void TheHostStartsTheModWithItsBoneMenuPageAndTheGestureOpensTheMenu()
        {
            Page page = Page.Root.Pages.Single(p => p.Name == "VelraNia");
            Assert.Equal(new[] { "Open / close menu", "BASS DROP", "All off", "Reload music folder" }, page.Functions.Select(f => f.Name));
            host.RestHands();
            if (Menu.IsOpen) host.Execute("gesture");
            host.Execute("gesture");
            Assert.StartsWith("menu: open", host.State());
        }
    }
}
