/*
 * Checks that the running host has already started the mod: the root BoneMenu holds one page with
 * these four buttons, in this order.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

namespace Tests
{
    [Collection("Mod")]
    public sealed class HostTests
    {
        [Fact]
        public void TheHostStartsTheModWithItsBoneMenuPage()
        {
            Page page = Assert.Single(Page.Root.Pages);
            Assert.Equal(new[] { "Open / close menu", "BASS DROP", "All off", "Reload music folder" }, page.Functions.Select(f => f.Name));
        }
    }
}
