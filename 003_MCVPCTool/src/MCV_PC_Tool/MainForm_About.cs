using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;

namespace MCV_PC_Tool
{
    public partial class MainForm
    {
        private void tabPageAboutInit()
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            List<string> lines = new List<string>();
            lines.Add(info.ProductName);
            lines.Add(String.Format("Version {0}.{1}", info.ProductMajorPart, info.ProductMinorPart));
            // The build number is shown only below 50000: build 345 gives "Version 1.2.345", while
            // build 50000 leaves "Version 1.2".
            if (info.ProductBuildPart < 50000)
                lines[lines.Count - 1] += "." + info.ProductBuildPart.ToString();

            lines.Add("");
            // Uses the access level at the time this runs, so the text reflects it only when
            // called.
            lines.Add(GetAccessLevelName(AccessLevel) + " access level");
            lines.Add("");
            lines.Add(info.LegalCopyright);
            lines.Add("");
            lines.Add("");
            lines.Add(info.CompanyName);
            lines.Add("Example Street 1");
            lines.Add("0000 Exampletown, Denmark");
            lines.Add("Tel. +00 00 00 00 00");
            lines.Add("info@vendor.example");
            lines.Add("");
            lines.Add("www.vendor.example");
            
            // Setting Lines replaces the whole content, so calling this again rebuilds the text
            // instead of appending.
            textBoxAbout.Lines = lines.ToArray();
        }
    }
}
