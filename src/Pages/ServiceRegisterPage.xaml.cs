/*
 * A Xamarin.Forms page where a service provider fills in a registration form bound to a
 * ServiceModel, attaches photos, adds days and periods when they won't work, and can attach a GPS
 * location before saving through ConexFB. Each constructor stores the model and calls ConfigPage,
 * which builds the controls, fills the pickers and sets the price switches from the model's stored
 * indices. Continue validates the fields and the new periods. SalvarServico then merges the new
 * days and periods into the model and into the list of periods already excluded, and passes them
 * with the three photo streams to conex.SaveService. A failed save puts the earlier state back.
 * The connection only exists once OnAppearing has run.
 */
using ZALVEBEX.Models;
using ZALVEBEX.Services;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServiceRegisterPage : ContentPage
    {
        /// <summary>
        /// Null until the page first appears and disposed when it leaves, so SalvarServico relies
        /// on the page being on screen.
        /// </summary>
        private ConexFB conex;

        /// <summary>
        /// Each is replaced on a new pick, with the old stream disposed first. The logo is not
        /// checked by validation, so it can still be null when the array is handed to SaveService.
        /// </summary>
        private Stream fotoPerfil;
        private Stream fotoDiploma;
        private Stream fotoLogomarca;

        /// <summary>
        /// Every constructor replaces this default instance with the model passed in.
        /// </summary>
        private ServiceModel service = new ServiceModel();
        /// <summary>
        /// Date pickers added in this session by the exclude buttons; their dates are read only at
        /// save time, so later edits to a picker still count.
        /// </summary>
        private List<DatePicker> listdias = new List<DatePicker>();
        /// <summary>
        /// Each entry pairs a start picker at index 0 with an end picker at index 1.
        /// </summary>
        private List<DatePicker[]> listperiodos = new List<DatePicker[]>();
        /// <summary>
        /// Periods already stored, each ending at 23:59 of its last day; this whole list is what
        /// SaveService receives.
        /// </summary>
        private List<DateTime[]> listperiodosjaexcl = new List<DateTime[]>();

        public ServiceRegisterPage(ServiceModel serviceModel)
        {
            service = serviceModel;
            ConfigPage(service);
        }

        public ServiceRegisterPage(Page pagetoremove, ServiceModel serviceModel)
        {
            // The given page is taken out of the navigation stack before this page is built.
            Navigation.RemovePage(pagetoremove);
            service = serviceModel;
            ConfigPage(service);
        }

        public ServiceRegisterPage(ServiceModel serviceModel, List<DateTime[]> listperiodosjaexcl)
        {
            // The caller's list object is kept, so clearing or appending to it here also changes
            // the caller's list until a failed save swaps in a copy.
            this.listperiodosjaexcl = listperiodosjaexcl;
            service = serviceModel;
            ConfigPage(service);
        }

        private void ConfigPage(ServiceModel serviceModel)
        {
            // Must come first, because every named control used below is created here.
            InitializeComponent();

            txt_nomecompleto.IsPassword = false;
            txt_apelido.IsPassword = false;
            txt_especialidade.IsPassword = txt_whatscode1.IsPassword = txt_whatscode3.IsPassword = false;

            // Birth dates later than exactly 18 years before today can't be picked.
            date_nascimento.MaximumDate = DateTime.Now.AddYears(-18);

            // Items are added in list order, so a picker's SelectedIndex equals the index in the
            // constants list.
            for (int i = 0; i < Constants.LISTA_PROFISSIONAIS.Count; i++)
            {
                pck_atuacao.Items.Add(Constants.LISTA_PROFISSIONAIS[i]);
            }

            for (int i = 0; i < Constants.LISTA_DIAS_DISPONIVEIS.Count; i++)
            {
                pck_diasatend.Items.Add(Constants.LISTA_DIAS_DISPONIVEIS[i]);
            }

            for (int i = 0; i < Constants.LISTA_HORAS_DISPONIVEIS.Count; i++)
            {
                pck_horaatend.Items.Add(Constants.LISTA_HORAS_DISPONIVEIS[i]);
            }

            // All four price pickers share one list, so an index means the same price in each of
            // them.
            for (int i = 0; i < Constants.LISTA_PRECO_ATEND_CADASTRADO.Count; i++)
            {
                pck_preco10min.Items.Add(Constants.LISTA_PRECO_ATEND_CADASTRADO[i]);
                pck_preco30min.Items.Add(Constants.LISTA_PRECO_ATEND_CADASTRADO[i]);
                pck_preco60min.Items.Add(Constants.LISTA_PRECO_ATEND_CADASTRADO[i]);
                pck_preco90min.Items.Add(Constants.LISTA_PRECO_ATEND_CADASTRADO[i]);
            }

            // The 10-minute price starts on the first item and, unlike the other three, has no
            // switch here.
            pck_preco10min.SelectedIndex = 0;

            // An index of 0 or more means that duration has a price, so its switch starts on; -1
            // means none.
            if (serviceModel.Preco30minIndx >= 0)
            {
                swt_preco2.IsToggled = true;
            }

            if (serviceModel.Preco60minIndx >= 0)
            {
                swt_preco3.IsToggled = true;
            }

            if (serviceModel.Preco90minIndx >= 0)
            {
                swt_preco4.IsToggled = true;
            }

            // Set after the item lists are filled, so any indices bound from the model refer to
            // populated pickers.
            BindingContext = serviceModel;
        }

        /// <summary>
        /// The connection lives while the page is on screen: made when it appears, released when
        /// it leaves.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            conex = new ConexFB();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            conex.Dispose();
        }

        /// <summary>
        /// One handler serves all the photo images; the tapped image's StyleId decides which stream
        /// is replaced.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            Image imgobj = sender as Image;
            String idImg = imgobj.StyleId;

            // Picking is blocked while a save runs, because btn_continuar stays disabled
            // throughout btn_continuar_Clicked.
            if (btn_continuar.IsEnabled)
            {
                // True for the accept button "Câmera", false for "Galeria de Fotos", and that
                // choice goes to TakeOrPickPhoto.
                bool opcao = await DisplayAlert("Imagem para Cadastro", "De onde deseja buscar a imagem para ser anexada ao seu cadastro?", "Câmera", "Galeria de Fotos");

                MediaFile streamPhoto = await new PublicVoids().TakeOrPickPhoto(opcao);

                // A null result leaves both the shown image and the stored stream unchanged.
                if (streamPhoto != null)
                {
                    // The lambda asks for a fresh stream each time the image loads, separate from
                    // the stream kept below.
                    imgobj.Source = ImageSource.FromStream(() => { return streamPhoto.GetStream(); });

                    // Matching is by substring and the three checks are independent, so an id
                    // containing two of the words would fill both fields.
                    if (idImg.Contains("perfil")) { fotoPerfil?.Dispose(); fotoPerfil = streamPhoto.GetStream(); }
                    if (idImg.Contains("diploma")) { fotoDiploma?.Dispose(); fotoDiploma = streamPhoto.GetStream(); }
                    if (idImg.Contains("logomarca")) { fotoLogomarca?.Dispose(); fotoLogomarca = streamPhoto.GetStream(); }
                }
            }
        }

        /// <summary>
        /// One handler serves the three switches. Turning one off hides its frame and resets its
        /// picker to -1, the same value ConfigPage reads as "no price".
        /// </summary>
        private void swt_preco_Toggled(object sender, ToggledEventArgs e)
        {
            Switch swobj = sender as Switch;

            if (swobj.StyleId == "swt_preco2")
            {
                frm_preco2.IsVisible = swobj.IsToggled;
                if (!swobj.IsToggled)
                {
                    pck_preco30min.SelectedIndex = -1;
                }
            }

            if (swobj.StyleId == "swt_preco3")
            {
                frm_preco3.IsVisible = swobj.IsToggled;
                if (!swobj.IsToggled)
                {
                    pck_preco60min.SelectedIndex = -1;
                }
            }

            if (swobj.StyleId == "swt_preco4")
            {
                frm_preco4.IsVisible = swobj.IsToggled;
                if (!swobj.IsToggled)
                {
                    pck_preco90min.SelectedIndex = -1;
                }
            }
        }

        private async void btn_continuar_Clicked(object sender, EventArgs e)
        {
            // Disabled here and re-enabled at the end on every path, so a second tap can't start
            // another save while one runs.
            btn_continuar.IsEnabled = false;

            // Nickname, WhatsApp middle part and logo are not required; an empty nickname is
            // filled in later by SalvarServico.
            if (String.IsNullOrEmpty(txt_descricao.Text) || String.IsNullOrEmpty(txt_emailpaypal.Text) ||
                String.IsNullOrEmpty(txt_especialidade.Text) || String.IsNullOrEmpty(txt_nomecompleto.Text) ||
                String.IsNullOrEmpty(txt_whatscode1.Text) ||
                String.IsNullOrEmpty(txt_whatscode3.Text) || pck_atuacao.SelectedItem == null || pck_diasatend.SelectedItem == null ||
                pck_horaatend.SelectedItem == null || img_fotoperfil.Source == null || img_fotodiploma.Source == null)
            {
                await DisplayAlert("Aviso", "Por favor, preencha todos os campos obrigatórios.", "OK");
            }
            else
            {
                var periodosvalores = true;

                // Only periods added in this session are checked, and each start must be strictly
                // before its end: 10 to 10 fails, 10 to 11 passes.
                for (int i = 0; i < listperiodos.Count; i++)
                {
                    if (listperiodos[i][0].Date >= listperiodos[i][1].Date)
                    {
                        periodosvalores = false;
                    }
                }

                if (periodosvalores)
                {
                    lbl_bottom.Text = "Salvando serviço. Aguarde...";
                    act_load.IsRunning = true;
                    await SalvarServico();
                }
                else
                {
                    await DisplayAlert("Aviso", "Período de Não Atendimento Inválido!", "OK");
                }
            }

            // Runs after a validation warning, a failed save and a successful save alike.
            btn_continuar.IsEnabled = true;
            act_load.IsRunning = false;
            lbl_bottom.Text = "* campos obrigatórios";
        }

        private void btn_excluir_Clicked(object sender, EventArgs e)
        {
            Button btnexcluir = sender as Button;

            // The "dia" button adds one picker and the "periodo" button adds a DE/ATÉ row of two;
            // all new pickers start no earlier than today.
            if (btnexcluir.StyleId.Contains("dia"))
            {
                DatePicker datedia = new DatePicker
                {
                    MinimumDate = DateTime.Now
                };

                listdias.Add(datedia);
                lay_diasexcl.Children.Add(datedia);
                // Returning here means an id containing both words only adds a day.
                return;
            }

            if (btnexcluir.StyleId.Contains("periodo"))
            {
                DatePicker[] dateperiodo =
                {
                    new DatePicker
                    {
                        MinimumDate = DateTime.Now
                    },
                    new DatePicker
                    {
                        MinimumDate = DateTime.Now
                    }
                };

                StackLayout stkperiodo = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal
                };

                stkperiodo.Children.Add(new Label { Text = "DE" });
                stkperiodo.Children.Add(dateperiodo[0]);

                stkperiodo.Children.Add(new Label { Text = "ATÉ" });
                stkperiodo.Children.Add(dateperiodo[1]);

                // The array keeps start at index 0 and end at index 1, the order that validation
                // and SalvarServico read.
                listperiodos.Add(dateperiodo);
                lay_periodosexcl.Children.Add(stkperiodo);
            }
        }

        private async void btn_desfazer_Clicked(object sender, EventArgs e)
        {
            Button btn = sender as Button;

            // Undo clears, for the chosen kind only, both the entries already saved in the model
            // and the pickers added in this session.
            if (await DisplayAlert("Atenção!", "Deseja desfazer todos os dias adicionados?", "Sim", "Não"))
            {
                if (btn.StyleId.Contains("dia"))
                {
                    lbl_diasexcl.Text = "";
                    // An empty array rather than null, because SalvarServico calls ToList on it,
                    // which would throw on null.
                    service.DiasExcluidos = new DateTime[0];
                    service.DiasExcluidosTxt = "";

                    listdias.Clear();
                    lay_diasexcl.Children.Clear();
                }
                else if (btn.StyleId.Contains("periodo"))
                {
                    // Cleared in place, so a list passed to the constructor is emptied too.
                    listperiodosjaexcl.Clear();
                    service.PeriodosExcluidosTxt = "";

                    lbl_periodosexcl.Text = "";
                    listperiodos.Clear();
                    lay_periodosexcl.Children.Clear();
                }
            }
        }

        private async System.Threading.Tasks.Task SalvarServico()
        {
            if (String.IsNullOrEmpty(service.Apelido))
            {
                // The first word of the full name becomes the nickname: "A B C" gives "A".
                var primeironome = service.NomeCompleto.Split(' ');
                service.Apelido = primeironome[0];
            }

            // Location is optional. Any failure only shows a warning, and saving goes on without
            // coordinates.
            if (chkbx_allowgps.IsChecked)
            {
                try
                {
                    // Medium accuracy with an 8-second timeout; a null result falls back to the
                    // last known location.
                    var location = await Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest
                    {
                        DesiredAccuracy = Xamarin.Essentials.GeolocationAccuracy.Medium,
                        Timeout = TimeSpan.FromSeconds(8)
                    });

                    if (location == null) { location = await Xamarin.Essentials.Geolocation.GetLastKnownLocationAsync(); }

                    if (location != null)
                    {
                        // If reverse geocoding throws, the user is still asked about the raw
                        // location, just without an address.
                        try
                        {
                            var placemarks = await Xamarin.Essentials.Geocoding.GetPlacemarksAsync(location.Latitude, location.Longitude);
                            var placemark = placemarks?.FirstOrDefault();

                            if (placemark != null)
                            {
                                // Each line shows one placemark field; a field the lookup didn't
                                // return shows up empty.
                                var geocodeAddress =
                                    "País:     " + placemark.CountryName + "\n" +
                                    "Estado:       " + placemark.AdminArea + "\n" +
                                    "Cidade:    " + placemark.SubAdminArea + "\n" +
                                    "Bairro:     " + placemark.SubLocality + "\n" +
                                    "Logradouro:    " + placemark.Thoroughfare + "\n";

                                bool opcaogeoloc = await DisplayAlert("Salvar este Endereço de Trabalho?", geocodeAddress, "Sim", "Não");

                                // Coordinates are stored only on "Sim"; otherwise GPSLat and
                                // GPSLon keep whatever the model held.
                                if (opcaogeoloc)
                                {
                                    service.GPSLat = location.Latitude;
                                    service.GPSLon = location.Longitude;
                                }
                            }
                        }
                        catch
                        {
                            if (await DisplayAlert("Aviso", "Salvar este local como local de trabalho?", "Sim", "Não"))
                            {
                                service.GPSLat = location.Latitude;
                                service.GPSLon = location.Longitude;
                            }
                        }
                    }
                    else
                    {
                        await DisplayAlert("Aviso", "Não foi possível acessar a sua localização!", "Continuar");
                    }
                }
                catch
                {
                    await DisplayAlert("Aviso", "Não foi possível acessar a sua localização!", "Continuar");
                }
            }

            // What the model and the period list held before this attempt, put back when the save
            // fails so that a retry adds the same days and periods only once.
            var diasAntes = service.DiasExcluidos;
            var diasTxtAntes = service.DiasExcluidosTxt;
            var periodosAntes = listperiodosjaexcl.ToList();
            var periodosTxtAntes = service.PeriodosExcluidosTxt;

            var datasexcl = service.DiasExcluidos.ToList();
            // Each new day is also appended to the text field as its short date followed by a
            // newline.
            for (int i = 0; i < listdias.Count; i++)
            {
                datasexcl.Add(listdias[i].Date);

                service.DiasExcluidosTxt = service.DiasExcluidosTxt + ($"{listdias[i].Date.ToShortDateString()}\n");
            }

            // The array now holds the old days followed by the new ones.
            service.DiasExcluidos = datasexcl.ToArray();

            for (int i = 0; i < listperiodos.Count; i++)
            {
                // The start keeps midnight via .Date, while the end moves to 23:59 of its day so
                // the whole last day is covered: an end picked as the 10th becomes the 10th at
                // 23:59.
                listperiodosjaexcl.Add(new DateTime[] { listperiodos[i][0].Date, listperiodos[i][1].Date.AddHours(23).AddMinutes(59) });

                service.PeriodosExcluidosTxt = service.PeriodosExcluidosTxt + ($"De {listperiodos[i][0].Date.ToShortDateString()} a {listperiodos[i][1].Date.ToShortDateString()}\n");
            }

            // Photos go in a fixed order: profile, diploma, logo. The returned bool alone decides
            // between success and restore.
            if (await conex.SaveService(service, listperiodosjaexcl, new Stream[] { fotoPerfil, fotoDiploma, fotoLogomarca }))
            {
                await DisplayAlert("Aviso", "Seu serviço foi cadastrado com sucesso!", "OK");

                // Returns to the root of the application's main navigation stack, leaving this
                // page.
                await Application.Current.MainPage.Navigation.PopToRootAsync();
            }
            else
            {
                service.DiasExcluidos = diasAntes;
                service.DiasExcluidosTxt = diasTxtAntes;
                listperiodosjaexcl = periodosAntes;
                service.PeriodosExcluidosTxt = periodosTxtAntes;
                await DisplayAlert("Aviso", "Ocorreu uma falha no cadastro do seu serviço! Por favor, tente novamente.", "OK");
            }
        }
    }
}
