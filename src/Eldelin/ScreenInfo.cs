/*
 * Copies each screen that Windows Forms reports in Screen.AllScreens into a plain ScreenInfo with
 * its device name, primary flag and bounds.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Eldelin
{
    /// <summary>
    /// One screen of the display.
    /// </summary>
    public class ScreenInfo
    {
        public string Name;
        public bool IsPrimary;
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public static List<ScreenInfo> GetScreenInfos()
        {
            var screens = new List<ScreenInfo>();
            // The order matches AllScreens, so an index into the list is also an index into
            // AllScreens.
            foreach (var screen in Screen.AllScreens)
            {
                screens.Add(new ScreenInfo
                {
                    Name = screen.DeviceName,
                    IsPrimary = screen.Primary,
                    X = screen.Bounds.X,
                    Y = screen.Bounds.Y,
                    Width = screen.Bounds.Width,
                    Height = screen.Bounds.Height,
                });
            }
            return screens;
        }
    }
}
