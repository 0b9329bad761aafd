using System;
using Xamarin.Forms;

namespace ZALVEBEX.Pages
{
    /// <summary>
    /// Envolve uma imagem para que a pinça (dois dedos) aumente ou diminua o seu conteúdo.
    /// </summary>
    public class PinchToZoomContainer : ContentView
    {
        public PinchToZoomContainer()
        {
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (Content == null)
                return;

            if (e.Status == GestureStatus.Started)
            {
                Content.AnchorX = e.ScaleOrigin.X;
                Content.AnchorY = e.ScaleOrigin.Y;
            }
            else if (e.Status == GestureStatus.Running)
            {
                // e.Scale é a variação desde a última atualização; a escala fica entre 1 e 4 vezes.
                Content.Scale = Math.Min(4, Math.Max(1, Content.Scale * e.Scale));
            }
        }
    }
}
