/*
 * Prints each printer connection type with the text of its Description attribute, then shows the
 * Dropbox setup dialog and prints the app key, secret and refresh token it collected, or a
 * cancellation notice.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using MobileInventoryCSLibrary.DropBoxAPI;
using MobileInventoryCSLibrary.ZebraLabelPrinter;

namespace DropboxSetupExample
{
    // A calling program: lists the printer connection types, then runs the one-time Dropbox setup.
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            foreach (ConnectionType type in Enum.GetValues(typeof(ConnectionType)))
            {
                // Looks up the enum field by member name; every member is expected to carry a
                // DescriptionAttribute, whose text is printed next.
                var description = (DescriptionAttribute)Attribute.GetCustomAttribute(
                    typeof(ConnectionType).GetField(type.ToString()), typeof(DescriptionAttribute));
                Console.WriteLine($"{type}: {description.Description}");
            }

            // Visual styles must be enabled before the first control is created, so this comes
            // before the dialog is constructed.
            Application.EnableVisualStyles();
            // ShowDialog does not dispose the form on close, so its fields stay readable until
            // this using block ends.
            using (var setup = new frmDropboxSetup())
            {
                // The public fields are only meaningful when the dialog returns OK.
                if (setup.ShowDialog() == DialogResult.OK)
                {
                    Console.WriteLine("App Key: " + setup.DropboxAppKey);
                    Console.WriteLine("App Secret: " + setup.DropboxAppSecret);
                    Console.WriteLine("Refresh token: " + setup.DropboxAuthCodeRefreshToken);
                }
                else
                {
                    Console.WriteLine("Dropbox setup was cancelled.");
                }
            }
        }
    }
}
