using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CyreTro.Xen
{
    public class AssemblyInfo
    {
        public static string Title
        {
            get
            {
                string title = string.Empty;
                object[] attrs = EntryAssembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attrs.Length > 0)
                {
                    title = (attrs[0] as AssemblyTitleAttribute).Title;
                }
                return title;
            }
        }

        public static string Product
        {
            get
            {
                string product = string.Empty;
                object[] attrs = EntryAssembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attrs.Length > 0)
                {
                    product = (attrs[0] as AssemblyProductAttribute).Product;
                }
                return product;
            }
        }

        public static string Company
        {
            get
            {
                string company = string.Empty;
                object[] attrs = System.Reflection.Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attrs.Length > 0)
                {
                    company = (attrs[0] as AssemblyCompanyAttribute).Company;
                }
                return company;
            }
        }
        
        public static string Copyright
        {
            get
            {
                string copyright = string.Empty;
                object[] attrs = EntryAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attrs.Length > 0)
                {
                    copyright = (attrs[0] as AssemblyCopyrightAttribute).Copyright;
                }
                return copyright;
            }
        }

        public static Version Version
        {
            get
            {
                return EntryAssembly.GetName().Version;
            }
        }

        public static Assembly EntryAssembly
        {
            get
            {
                return Assembly.GetEntryAssembly();
            }
        }
    }
}
