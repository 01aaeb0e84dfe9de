// Strongly typed access to Resources.resx (the form Visual Studio's resource designer writes), as
// ExperimentReport reads it: Resources.ReportHeaderImage in namespace DataExport.
namespace DataExport
{
    using System.Resources;

    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("DataExport.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /// <summary>The logo drawn at the left of the report header.</summary>
        internal static System.Drawing.Bitmap ReportHeaderImage
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("ReportHeaderImage"); }
        }
    }
}
