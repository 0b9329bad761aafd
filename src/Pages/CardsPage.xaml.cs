using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Firebase.Auth;
using Firebase.Storage;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZALVEBEX.Models;

namespace ZALVEBEX.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CardsPage : ContentPage
    {
        // FIELDS
        private bool flagVisible = false;
        private int cargaAtual = 0; // a carga mais recente dos cards; uma anterior ainda em espera desiste

        List<ServiceModel> listServsTotal = new List<ServiceModel>(); // list total
        List<ServiceModel> listServsAtualCards = new List<ServiceModel>(); // list services atual da active page

        public CardsPage(string urlimgback, List<ServiceModel> services, Location locationuser)
        {
            if (locationuser == null)
            {
                listServsTotal = services.Where(c => c.Ativo).ToList();
            }
            else
            {
                // Keeps active providers whose stored GPS point lies within 20 km of the user.
                // With no user location, every active provider is kept.
                listServsTotal = services.Where(c => c.Ativo && Location.CalculateDistance(locationuser, new Location(c.GPSLat, c.GPSLon), DistanceUnits.Kilometers) <= 20).ToList();
            }

            // The controls exist only after this call, so ConfigPage must run after it.
            InitializeComponent();
            this.Title = "2 - Escolha o Profissional";

            img_backpage.Source = urlimgback;
            // Both fields refer to the same list instance until a search assigns a new one.
            listServsAtualCards = listServsTotal;
            ConfigPage(listServsTotal); // METODO PARA CONFIGURAR A PAGINA
        }

        private void Scroll_cards_Scrolled(object sender, ScrolledEventArgs e)
        {

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        /// <summary>
        /// Metodo para configurar a page
        /// </summary>
        private async void ConfigPage(List<ServiceModel> listToCards)
        {
            // LIGA O LOAD
            load_indicator.IsVisible = true;
            int carga = ++cargaAtual;

            // The cards are built only after this two-second pause, with the indicator showing
            // meanwhile. A search or a cleared search in that pause starts a newer load, which
            // builds the cards instead.
            await Task.Delay(2000);
            if (carga != cargaAtual) return;

            // PERCORRE CADA POSICAO DE SERVICOS E CRIA O CARDMODEL
            for (int i = 0; i < listToCards.Count; i++)
            {
                Button btn_more = new Button()
                {
                    VerticalOptions = LayoutOptions.End,
                    StyleId = Convert.ToString(i),
                    Text = "Ver Mais",
                    Style = (Style)Application.Current.Resources["buttoncard"],
                };
                btn_more.Clicked += ButtonMore_Clicked; // ADICIONA O EVENTO AO CONSTRUTOR

                CardModel card = new CardModel(listToCards[i], btn_more); // CRIANDO O CARD

                lay_cards.Children.Add(card); // ADICIONANDO AO LAYOUT
            }

            // DESLIGA O LOAD
            load_indicator.IsVisible = false;

            // SE NAO EXISTIR SERVICOS, EXIBIR UMA LABEL DE ERRO
            if (listToCards.Count == 0)
            {
                // With no results, this label is the only child of the layout.
                lay_cards.Children.Add(new Label()
                {
                    VerticalOptions = LayoutOptions.Center,
                    Text = "Sem resultados na pesquisa"
                });
            }
        }

        /// <summary>
        /// Metodo que envia o usuario para a página de serviço
        /// </summary>
        public async void ButtonMore_Clicked(object sender, EventArgs e)
        {
            Button btn_current = sender as Button;
            // StyleId holds the card's position in listServsAtualCards, so it only picks the right
            // provider while that list is the one the cards were built from.
            int id = Convert.ToInt32(btn_current.StyleId);

            // ANIMACAO
            await lay_cards.TranslateTo(0, -50, 250, Easing.CubicInOut);

            // INDO PARA A ULTIMA PAGINA
            await Navigation.PushAsync(new ServicePage(listServsAtualCards[id]));

            // ANIMACAO
            await lay_cards.TranslateTo(0, 0, 250);
        }

        /// <summary>
        /// Botão voltar da tela
        /// </summary>
        private void btn_voltar_Clicked(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        private async void tool_search_Clicked(object sender, EventArgs e)
        {
            // Each tap toggles between the search bar and the title label, and the fades follow
            // the new state.
            flagVisible = !flagVisible;
            searchbar.IsVisible = flagVisible;
            lbl_escolha.IsVisible = !flagVisible;

            if (flagVisible)
            {
                await searchbar.FadeTo(1, 400, null);
                await lbl_escolha.FadeTo(0, 250, null);
                searchbar.Focus();
            }
            else
            {
                await lbl_escolha.FadeTo(1, 400, null);
                await searchbar.FadeTo(0, 250, null);
            }
        }

        private void searchbar_SearchButtonPressed(object sender, EventArgs e)
        {
            // Cards are only ever appended, so the layout is cleared first; otherwise the new
            // results would follow the old cards.
            lay_cards.Children.Clear();
            string nameToSearch = searchbar.Text ?? "";

            // The current list must be replaced before ConfigPage runs, so the button indices it
            // assigns line up with the list ButtonMore_Clicked reads.
            listServsAtualCards = BuscarNaListServs(nameToSearch);
            ConfigPage(listServsAtualCards);
        }

        /// <summary>
        /// Buscar nome na lista e retornar lista atualizada
        /// </summary>
        /// <param name="nameToSearch">Nome que será buscado</param>
        private List<ServiceModel> BuscarNaListServs(string nameToSearch)
        {
            List<ServiceModel> listReturn = new List<ServiceModel>();
            // Contains is an ordinal, case-sensitive match, so the search text must match the case
            // of the name or specialty.
            List<ServiceModel> listfreelance = listServsTotal.Where(c => c.NomeCompleto.Contains(nameToSearch)).ToList();
            List<ServiceModel> listespecialidade = listServsTotal.Where(c => c.Especialidade.Contains(nameToSearch)).ToList();

            // Name matches come first, then the other specialty matches, and the cards are numbered
            // in this order.
            listReturn.AddRange(listfreelance);
            listReturn.AddRange(listespecialidade.Except(listfreelance));

            return listReturn;
        }

        private void searchbar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only clearing the text restores the full list; typing non-empty text does not filter
            // until the search button is pressed.
            if (String.IsNullOrEmpty(e.NewTextValue))
            {
                lay_cards.Children.Clear();
                listServsAtualCards = listServsTotal;
                ConfigPage(listServsTotal);
            }
        }
    }
}
