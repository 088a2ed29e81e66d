using System;
using System.Windows;
using System.Windows.Media.Imaging;
using Convert2IDML.Convert2IdmlBase;

namespace Convert2IDML.Utilities
{
    /// <summary>
    /// Applies host-owned artwork to windows that would otherwise fall back to
    /// the generic WPF icon. The product icon is resolved through each host's existing resources.
    /// </summary>
    public static class WindowBranding
    {
        public static IC2IdmlBase TryGetHostApp()
        {
            try
            {
                // A missing key and an object of another type both come back as null through the
                // cast; any other failure reading the shared property also gives null.
                return Application.Current?.Properties["XXMMAKRZSEAPPSETTINGS"] as IC2IdmlBase;
            }
            catch
            {
                return null;
            }
        }

        public static BitmapFrame TryCreateProductIconFrame(IC2IdmlBase app)
        {
            // A null host app becomes a null URI here, which the frame loader treats as "no
            // artwork" rather than an error.
            return TryCreateResourceFrame(app?.ImageMainForm());
        }

        public static BitmapFrame TryCreateAboutScreenImageFrame(IC2IdmlBase app)
        {
            return TryCreateResourceFrame(app?.AboutScreenDisplayImage());
        }

        public static BitmapFrame TryCreateResourceFrame(string packUri)
        {
            if (string.IsNullOrEmpty(packUri))
            {
                return null;
            }

            try
            {
                var resourceInfo = Application.GetResourceStream(new Uri(packUri, UriKind.RelativeOrAbsolute));
                if (resourceInfo?.Stream == null)
                {
                    return null;
                }

                // OnLoad decodes the whole image now, so the frame stays usable after the resource
                // stream is released.
                using (var resourceStream = resourceInfo.Stream)
                {
                    return BitmapFrame.Create(resourceStream, BitmapCreateOptions.None,
                        BitmapCacheOption.OnLoad);
                }
            }
            catch (Exception)
            {
                // Bad URIs, missing resources and undecodable images all mean no frame, and
                // callers keep the default WPF icon.
                return null;
            }
        }

        /// <summary>
        /// Sets a window's icon from the product icon. When no host app is given, the current
        /// application's host app is used. No artwork → the window keeps its default icon.
        /// </summary>
        public static void ApplyProductIcon(Window window, IC2IdmlBase app = null)
        {
            if (window == null)
                return;
            if (app == null)
                app = TryGetHostApp();

            BitmapFrame frame = TryCreateProductIconFrame(app);
            if (frame != null)
                window.Icon = frame;
        }
    }
}
