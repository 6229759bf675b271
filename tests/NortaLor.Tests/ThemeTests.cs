using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NortaLor.Tests
{
    public class ThemeTests
    {
        // Host.Start loads the embedded theme and Ui.Res / Ui.Style / the shell look keys up in it;
        // a missing key throws at start, before the first window. WPF does not run here, so the XML is read.
        [Fact]
        public void EmbeddedThemeHoldsEveryKeyTheCodeLooksUp()
        {
            XDocument doc;
            using (var s = typeof(Cyletix.Kit.Host).Assembly.GetManifestResourceStream("Cyletix.Theme.xaml"))
                doc = XDocument.Load(s);
            XNamespace wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation", x = "http://schemas.microsoft.com/winfx/2006/xaml";
            Assert.Equal(wpf + "ResourceDictionary", doc.Root.Name);

            var keys = doc.Root.Elements().Select(e => (string)e.Attribute(x + "Key")).ToList();
            foreach (var k in new[] { "Bg", "CardGrad", "Line", "Primary", "Ghost", "Icon", "IconDanger", "Switch", "Check", "Nav" })
                Assert.Contains(k, keys);

            // Implicit styles (no key) keep these controls readable on the dark background.
            var implicitStyles = doc.Root.Elements(wpf + "Style").Where(e => e.Attribute(x + "Key") == null).Select(e => (string)e.Attribute("TargetType"));
            foreach (var t in new[] { "TextBox", "ComboBox", "ScrollViewer", "Slider" })
                Assert.Contains(t, implicitStyles);
        }
    }
}
