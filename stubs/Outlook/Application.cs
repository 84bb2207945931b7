// Stand-in for Microsoft.Office.Interop.Outlook (Outlook's COM interop assembly, not served on
// NuGet): only the Application.Quit that AccCleaner calls. Outlook itself is not rebuilt.
namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public void Quit()
        {
        }
    }
}
