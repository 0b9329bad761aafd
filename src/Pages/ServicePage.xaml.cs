/*
 * Shows the details of one service. The constructor stores the ServiceModel, builds the XAML
 * controls, binds them to the model and then fills in what binding does not cover. ConfigPage
 * turns price indexes into labels or hides price frames, works out the age from the birth date,
 * formats the availability text and hides social buttons whose id label is empty. Tap and click
 * handlers use the same stored model to open images, social profiles, the map or the scheduling
 * page, or to go back.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALVEBEX.Models;
using Launcher = Xamarin.Essentials.Launcher;
using Map = Xamarin.Essentials.Map;
using Location = Xamarin.Essentials.Location;
using MapLaunchOptions = Xamarin.Essentials.MapLaunchOptions;
using static ZALVEBEX.Models.ServiceModel;
using Device = Xamarin.Forms.Device;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServicePage : ContentPage
    {
        /// <summary>
        /// Kept so the handlers that run after construction can reach the same model.
        /// </summary>
        ServiceModel service;
        public ServicePage(ServiceModel serviceToView)
        {
            service = serviceToView;

            // Named controls exist only after InitializeComponent, so it must run before
            // ConfigPage. The binding context is set before ConfigPage so that the id labels
            // ConfigPage reads already reflect the service.
            InitializeComponent();
            this.BindingContext = service;
            ConfigPage();

        }

        void ConfigPage()
        {
            // All three durations follow the same three cases. A positive index is priced through
            // CalculaPreco and shown as currency. Zero shows the entry at position 0 of
            // LISTA_PRECO_ATEND_CADASTRADO. A negative index hides that duration's frame.
            if (service.Preco30minIndx > 0)
               lbl_preco30.Text = string.Format("{0:C}", Convert.ToDecimal(new Constants().CalculaPreco(service.Preco30minIndx)));
            else if (service.Preco30minIndx == 0)
                lbl_preco30.Text = Constants.LISTA_PRECO_ATEND_CADASTRADO[service.Preco30minIndx];
            else
                frm_30min.IsVisible = false;
           
            if (service.Preco60minIndx > 0)
                lbl_preco60.Text = string.Format("{0:C}", Convert.ToDecimal(new Constants().CalculaPreco(service.Preco60minIndx)));
            else if (service.Preco60minIndx == 0)
                lbl_preco60.Text = Constants.LISTA_PRECO_ATEND_CADASTRADO[service.Preco60minIndx];
            else
                frm_60min.IsVisible = false;


            if (service.Preco90minIndx > 0)
                lbl_preco90.Text = string.Format("{0:C}", Convert.ToDecimal(new Constants().CalculaPreco(service.Preco90minIndx)));
            else if (service.Preco90minIndx == 0)
                lbl_preco90.Text = Constants.LISTA_PRECO_ATEND_CADASTRADO[service.Preco90minIndx];
            else
                frm_90min.IsVisible = false;            

            // Whole years, one less while this year's birthday is still to come.
            int idade = DateTime.Today.Year - service.DataNasc.Year;
            // Example: someone born in June and viewed in March 24 years later starts with idade
            // 24. The birth date falls after today minus 24 years, so idade becomes 23.
            if (service.DataNasc.Date > DateTime.Today.AddYears(-idade)) idade--;
            txt_idade.Text = idade + "";

            // The trailing comma and period join the two labels into one sentence, hours first and
            // then days.
            txt_dispHora.Text = Constants.LISTA_HORAS_DISPONIVEIS[service.DispHoraIndex] + ", ";
            txt_dispDia.Text = Constants.LISTA_DIAS_DISPONIVEIS[service.DispDiasIndex] + ".";

            // A button shows only when its id label has text, so RedeSocial_Tapped is not reached
            // through a hidden button with an empty id.
            btn_facebook.IsVisible = !string.IsNullOrEmpty(txt_faceId.Text);
            btn_instagram.IsVisible = !string.IsNullOrEmpty(txt_instaId.Text);
            btn_twitter.IsVisible = !string.IsNullOrEmpty(txt_twitterId.Text);
            btn_youtube.IsVisible = !string.IsNullOrEmpty(txt_youtubeId.Text);
        }

        /// <summary>
        /// btn_Dipl (an ImageButton) and img_Dipl open the diploma; img_Perfil opens the profile
        /// photo.
        /// </summary>
        void img_Tapped(object sender, EventArgs e)
        {
            try
            {
                // A sender that is not a VisualElement, or a null StyleId, throws here and lands
                // in the catch, which falls back to the profile photo.
                VisualElement img = (sender as VisualElement);
                if (img.StyleId.Contains("Dipl"))
                    Navigation.PushAsync(new DiplomaPage(service.UrlImgDipl, "Diploma/Certificado"));
                else
                    Navigation.PushAsync(new DiplomaPage(service.UrlImgPerfil, "Foto do Perfil"));
            }
            catch
            {
                Navigation.PushAsync(new DiplomaPage(service.UrlImgPerfil, "Foto do Perfil"));
            }
        }
        void RedeSocial_Tapped(object sender, EventArgs e)
        {
            ImageButton img = (sender as ImageButton);
            // The network is picked by a substring of StyleId, checked in this order. A StyleId
            // that matches none of them does nothing.
            if (img.StyleId.Contains("insta"))
            {
                Launcher.TryOpenAsync("https://www.instagram.com/" + txt_instaId.Text);
                return;
            }
            else if (img.StyleId.Contains("face"))
            { 
                Launcher.TryOpenAsync("https://www.facebook.com/" + txt_faceId.Text);
                return;
            }
            else if (img.StyleId.Contains("twitter"))
            {                
                Launcher.TryOpenAsync("https://www.twitter.com/" + txt_twitterId.Text);
                return;
            }
            else if (img.StyleId.Contains("youtube"))
            {                
                Launcher.TryOpenAsync("https://www.youtube.com/" + txt_youtubeId.Text);
                return;
            }
        }
        void btn_voltar_Clicked(object sender, EventArgs e) { Navigation.PopAsync(); }
        void btn_agendar_Clicked(object sender, EventArgs e) { Navigation.PushAsync(new MatchServicePage(service)); }

        async void btn_mapa_Clicked(object sender, EventArgs e)
        {
            // The map pin is labelled with the service's Apelido.
            MapLaunchOptions op = new MapLaunchOptions { Name = service.Apelido + "'s Office" };

            // Coordinates of exactly 0,0 count as no address, so a model with unset coordinates
            // shows the alert instead of opening the map.
            if (service.GPSLat == 0 && service.GPSLon == 0)
                await DisplayAlert("Mensagem", "Endereço indisponível no momento.", "OK");
            else
                await Map.OpenAsync(service.GPSLat, service.GPSLon, op);
        }
    }
}
