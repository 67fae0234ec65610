/*
 * Builds MainForm without showing it and checks the names and order of its ten main tabs and that
 * the About text holds the access level line; Single fails if a control name is missing or found
 * twice.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  [TestFixture, Apartment(ApartmentState.STA)]
  public class StartTest
  {
    [Test]
    public void TestMainFormStartsWithAllTabs()
    {
      using (var form = new MCV_PC_Tool.MainForm())
      {
        var tabs = (TabControl)form.Controls.Find("tabControlMain", true).Single();
        var names = tabs.TabPages.Cast<TabPage>().Select(p => p.Name).ToArray();

        Assert.AreEqual(new[] { "tabPageSetup", "tabPageInfo", "tabPageOperate", "tabPageConfigure", "tabPageFirmware_Config", "tabPageLog",
          "tabPageMotor_Fan_ControllerConfig", "tabPageConfigGenerator", "tabPageProduction", "tabPageAbout" }, names);
        StringAssert.Contains("LANNERIO internal access level", form.Controls.Find("textBoxAbout", true).Single().Text);
      }
    }
  }
}
