// Stand-in for AlphaOmega.Windows.Forms' shell image list: a plain image list of the system's icon size.
using System.Windows.Forms;

namespace AlphaOmega.Windows.Forms
{
    public enum SystemImageListSize
    {
        LargeIcons,
        SmallIcons,
    }

    public class SystemImageList
    {
        internal ImageList Images { get; }

        public SystemImageList(SystemImageListSize size)
        {
            Images = new ImageList
            {
                ImageSize = size == SystemImageListSize.SmallIcons ? SystemInformation.SmallIconSize : SystemInformation.IconSize
            };
        }
    }

    public static class SystemImageListHelper
    {
        public static void SetImageList(ListView listView, SystemImageList imageList, bool forStateImages)
        {
            if (forStateImages)
                listView.StateImageList = imageList.Images;
            else
                listView.SmallImageList = imageList.Images;
        }
    }
}
