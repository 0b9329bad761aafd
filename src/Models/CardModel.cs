/*
 * Builds one professional's card as a Frame around a padded vertical stack: profile image, full
 * name, specialty, rating, and, last, the button the caller passes in, so what that button does is
 * decided by the caller.
 */
using Xamarin.Forms;

namespace ZALVEBEX.Models
{
    /// <summary>
    /// Cartão de um profissional na CardsPage: foto, nome, especialidade, nota e o botão "Ver Mais" recebido.
    /// </summary>
    public class CardModel : Frame
    {
        public CardModel(ServiceModel service, Button btnMais)
        {
            // This and the two label styles are read from Application.Current.Resources, whose
            // indexer throws KeyNotFoundException when a key is missing.
            Style = (Style)Application.Current.Resources["DetalhesServPageInfo"];
            WidthRequest = 250;
            Margin = new Thickness(10);

            // The rating is shown with one decimal and rounded, so a Rate of 3.87 appears as 3.9,
            // written with the current culture's decimal separator.
            Content = new StackLayout
            {
                Padding = 10,
                Children =
                {
                    new Image { Source = service.UrlImgPerfil, Aspect = Aspect.AspectFill, HeightRequest = 200 },
                    new Label { Text = service.NomeCompleto, Style = (Style)Application.Current.Resources["TitleNome"] },
                    new Label { Text = service.Especialidade, Style = (Style)Application.Current.Resources["ContentInfoDetalhesPage"] },
                    new Label { Text = "Nota de Avaliações: " + service.Rate.ToString("0.0"), FontSize = 14, HorizontalTextAlignment = TextAlignment.Center },
                    btnMais
                }
            };
        }
    }
}
