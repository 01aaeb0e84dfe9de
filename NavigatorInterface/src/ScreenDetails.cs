/*
 * Plain data holder that pairs a screen name with a type name and an assembly name.
 */
namespace NavigatorInterface
{
    public class ScreenDetails
    {
        public string ScreenName { get; set; }
        public string ScreenType { get; set; }
        public string AssemblyName { get; set; }
    }
}
