// Stand-in for AlphaOmega.Windows.Forms' shell image list: a plain image list of the system's small icon size.
using System.Windows.Forms;

namespace AlphaOmega.Windows.Forms
{
    public enum SystemImageListSize
    {
        SmallIcons,
    }

    public class SystemImageList
    {
        internal ImageList Images { get; } = new ImageList { ImageSize = SystemInformation.SmallIconSize };

        public SystemImageList(SystemImageListSize size)
        {
        }
    }

    public static class SystemImageListHelper
    {
        // The plug-in asks only for the list view's own (not state) images.
        public static void SetImageList(ListView listView, SystemImageList imageList, bool forStateImages)
        {
            listView.SmallImageList = imageList.Images;
        }
    }
}
