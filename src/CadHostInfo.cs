using System;
using System.Diagnostics;
using System.Linq;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CalriVik.AutoCADPlugin
{
    // What the plug-in needs to know about the AutoCAD it runs in.
    internal static class CadHostInfo
    {
        // "AutoCAD 2024" from PRODUCT and the release year.
        public static String DisplayName { get { return (Convert.ToString(GetSystemVariable("PRODUCT")) ?? "AutoCAD").Trim() + " " + ProductYear; } }

        // The release year from ACADVER ("24.3s (LMS Tech)" is 2024); an unknown release keeps
        // its number, e.g. "R26.0".
        public static String ProductYear
        {
            get
            {
                String text = Convert.ToString(GetSystemVariable("ACADVER")) ?? "";
                String number = new String(text.TakeWhile(ch => Char.IsDigit(ch) || ch == '.').ToArray());
                Version.TryParse(number.IndexOf('.') >= 0 ? number : number + ".0", out Version version);
                if (version == null) return text.Trim();
                Int32 year;
                switch (version.Major)
                {
                    case 18: year = 2010 + version.Minor; break;
                    case 19: year = 2013 + version.Minor; break;
                    case 20: year = 2015 + version.Minor; break;
                    case 21: year = 2017; break;
                    case 22: year = 2018; break;
                    case 23: year = 2019 + version.Minor; break;
                    case 24: year = 2021 + version.Minor; break;
                    case 25: year = 2025 + version.Minor; break;
                    default: return "R" + version.Major + "." + version.Minor;
                }
                return year.ToString();
            }
        }

        // The core console (accoreconsole) has no main window, menus or mouse.
        public static Boolean IsFullHost
        {
            get { return !String.Equals(Process.GetCurrentProcess().ProcessName, "accoreconsole", StringComparison.OrdinalIgnoreCase); }
        }

        // The ActiveX AcadApplication object (menu groups, menu bar).
        public static Object AutomationApplication { get { return AcApp.AcadApplication; } }

        public static Object GetSystemVariable(String name)
        {
            return AcApp.GetSystemVariable(name);
        }

        // The support file search path (ACADPREFIX), one folder per entry.
        public static String[] GetSupportSearchPaths()
        {
            return (Convert.ToString(GetSystemVariable("ACADPREFIX")) ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => Environment.ExpandEnvironmentVariables(path.Trim()))
                .Where(path => path.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
