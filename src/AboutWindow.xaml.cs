/*
 * Fills the about window's name and version texts from the executing assembly's name once the XAML
 * content exists, with the version placed into the About_Version resource text.
 */
using System.Reflection;

namespace Bradenix
{
    /// <summary>
    /// Shows the program's name and version.
    /// </summary>
    public partial class AboutWindow
    {
        public AboutWindow()
        {
            InitializeComponent();
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            NameText.Text = assemblyName.Name;
            VersionText.Text = string.Format(Properties.Resources.About_Version, assemblyName.Version);
        }
    }
}
