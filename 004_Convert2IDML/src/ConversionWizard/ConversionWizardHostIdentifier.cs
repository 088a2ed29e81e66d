/*
 * Maps the running application's build name, read from an application-wide settings object, to one
 * of four host identifier strings used by the wizard.
 */
using System.Windows;
using Convert2IDML.Utilities;

namespace Convert2IDML.ConversionWizard
{
    public static class ConversionWizardHostIdentifier
    {
        public const string OmniCaldenixSE = "OmniCaldenixSE";
        public const string FenleLioSE = "FenleLioSE";
        public const string QXPCaldenixSE = "QXPCaldenixSE";
        public const string PDFCaldenixSE = "PDFCaldenixSE";

        public static string CurrentHostIdentifier()
        {
            // Needs Application.Current, and a settings entry under this key that implements
            // IC2IdmlBase; otherwise the cast or the method call throws.
            return FromBuildName(((Convert2IdmlBase.IC2IdmlBase)Application.Current.Properties["XXMMAKRZSEAPPSETTINGS"]).ApplicationBuildName());
        }

        /// <summary>
        /// Matching is case-sensitive against the uppercase build names. Any unknown or null name
        /// falls back to OmniCaldenixSE.
        /// </summary>
        public static string FromBuildName(string buildName)
        {
            // A lowercase form of a listed name matches no case and takes the default branch.
            switch (buildName)
            {
                case "OMNIMARKZSE":
                    return OmniCaldenixSE;
                case "FENLELIOSE":
                    return FenleLioSE;
                case "QXPMARKZSE":
                    return QXPCaldenixSE;
                case "PDFMARKZSE":
                    return PDFCaldenixSE;
                default:
                    return OmniCaldenixSE;
            }
        }
    }
}
