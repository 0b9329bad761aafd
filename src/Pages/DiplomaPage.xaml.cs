/*
 * Shows one image on a page whose title the caller supplies.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DiplomaPage : ContentPage
    {
        public DiplomaPage(string urlImg,string title)
        {
            InitializeComponent();

            this.Title = title;

            // The string converts implicitly to an ImageSource, read as a URI or file path.
            img_DiplToZoom.Source = urlImg;
        }
    }
}
