using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common;
using Jallavik.Shared;


namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.ViewModels
{
    internal class AboutViewModel : ControlsViewModelBase
    {
        #region Local Members

        private string _sProductName;
        private string _sWebUrl;
        private string _sContactUrl;
        private string _sVersion;
        private string _sCopyRight;

        #endregion


        #region "Construction"

        /// <summary>
        /// Constructor
        /// </summary>
        public AboutViewModel()
        {
            _sProductName = ResourceServices.GetProductName();
            // The version line joins the localized "Version" resource, a space and the configured
            // product version. With resource text "Version" and product version "1.2" it becomes
            // "Version 1.2".
            _sVersion = ResourceServices.GetResourceText(App.Current.Resources, "Version");
            _sVersion += " " + Config.ConfigStore.sProductVersion;
            _sCopyRight = GetProductCopyrightInformation();
            sHelpAnchor = ResourceServices.GetResourceText(App.Current.Resources, "hlp_anchor_About");

        }

        #endregion

        /// <summary>
        /// A new opaque white brush (255, 255, 255) is created on every read.
        /// </summary>
        public System.Windows.Media.SolidColorBrush BackgroundBrush
        {
            get
            {
                System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb(255, 255, 255);

                return new System.Windows.Media.SolidColorBrush(color);
            }
        }

        public string sProductName
        {
            get
            {
                return _sProductName;
            }
        }

        public string sWebUrl
        {
            get
            {
                return _sWebUrl;
            }
            set
            {
                _sWebUrl = value;
            }
        }


        public string sWebUrlWithProtocol
        {
            get
            {
                return "https://" + sWebUrl;
            }
        }

        public string sContactUrl
        {
            get
            {
                return _sContactUrl;
            }
            set
            {
                _sContactUrl = value;
            }
        }

        public string sContactUrlWithProtocol
        {
            get
            {
                return "https://" + sContactUrl;
            }
        }

        public string sVersion
        {
            get
            {
                return _sVersion;
            }
        }

        public string sCopyRight
        {
            get
            {
                return _sCopyRight;
            }
        }


        public BitmapImage ImageLogo
        {
            get
            {
                // The link properties are set here as a side effect of fetching the logo, not in
                // the constructor.
                System.Drawing.Image logo = Pcoem.OEMGetLogoBitmap();
                sWebUrl = Pcoem.OEMGetString("COMPANYWEBSITE");
                sContactUrl = Pcoem.OEMGetString("COMPANYEMAIL");
                BitmapImage bmp = new BitmapImage();

          
                // The OEM logo is written into an in-memory BMP stream and rewound to the start,
                // so that the BitmapImage reads from the first byte written when it is initialized
                // from that stream.
                bmp.BeginInit();
                System.IO.MemoryStream mem = new System.IO.MemoryStream();
                logo.Save(mem, System.Drawing.Imaging.ImageFormat.Bmp);
                mem.Seek(0, System.IO.SeekOrigin.Begin);
                bmp.StreamSource = mem;
                bmp.EndInit();
               
                return bmp;
            }
        }
        #region Methods

        /// <summary>
        /// Prefers the first AssemblyCopyrightAttribute on the executing assembly, counting
        /// inherited ones. Only when there is none does it build "© &lt;current year&gt;
        /// &lt;COMPANYNAME&gt;" from the OEM company name.
        /// </summary>
        internal string GetProductCopyrightInformation()
        {
            AssemblyCopyrightAttribute assemblyCopyrightAttr = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), true).FirstOrDefault() as AssemblyCopyrightAttribute;
            if (assemblyCopyrightAttr != null)
            {
                return assemblyCopyrightAttr.Copyright;
            }
            string sCompany = Pcoem.OEMGetString("COMPANYNAME");
            String currentYear = DateTime.Now.Year.ToString();
            return "© " + currentYear + " " + sCompany;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// This page has no input that can be invalid, and ending the dialog has nothing to commit
        /// or discard.
        /// </summary>
        internal override bool IsValid()
        {
            return true;
        }

        public override void EndDialog(bool bIsCancel)
        {
        }

        #endregion

    }
}
