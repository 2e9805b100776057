/*
 * Defines a text box control that checks typed and pasted text against the mask named by the Mask
 * property and reports rejections through ErrorText, HeaderErrorText and the pup popup. The
 * constructor connects the inner TB's text-input and paste events to two validators with the same
 * logic. Empty input clears the error. Integer input must parse with int.TryParse, and IPorHost
 * input must pass Tools.ContainsOnlyDomainLetterOrDigits. Rejected input is marked handled so it
 * never reaches TB, and the popup opens; accepted input closes it. Focus changes close the popup,
 * and iMaxLength is copied onto TB once the control has loaded.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Common
{
    /// <summary>
    /// Logique d'interaction pour ValidationTextBox.xaml
    /// </summary>
    public partial class ValidationTextBox
    {

        public ValidationTextBox()
        {
            // InitializeComponent must run first so that TB and pup exist before any handler is
            // attached to them.
            InitializeComponent();
            LostFocus += ValidationTextBox_LostFocus;
            TB.PreviewTextInput += TB_PreviewTextInput;
            DataObject.AddPastingHandler(TB, TextBoxPastingEventHandler);

            // The max length is applied at Loaded, not here, because property values set in XAML
            // on this control are assigned only after the constructor has returned.
            Loaded += ValidationTextBox_Loaded;

            // Focus given to the control itself is passed on to TB so that the caret lands in the
            // editable box.
            GotFocus += ValidationTextBox_GotFocus;              
        }


        void ValidationTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            this.TB.Focus();
        }

        void ValidationTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // 0 is the registered default and means no limit, so only positive values are copied.
            // This runs only on load, so a later change to iMaxLength does not reach TB.
            if (iMaxLength > 0)
                TB.MaxLength = iMaxLength;
        }

        void TextBoxPastingEventHandler(object sender, DataObjectPastingEventArgs e)
        {
            string pastedText = e.DataObject.GetData(typeof (string)) as string;

            if (pastedText == string.Empty)
            {
                ErrorText = string.Empty;
                pup.IsOpen = false;
                e.Handled = false;
                return;
            }
            
            // Only the pasted fragment is checked, not the text it forms once combined with TB's
            // current content. A mask other than these two cases leaves the paste alone and the
            // popup unchanged.
            switch (mask)
            {
                case ValidationTextBoxMaskType.Integer:

                    int pastedInt;
                    // The whole pasted string must be one int. For example, "123" passes, while
                    // "12a" and "99999999999", which overflows Int32, are rejected.
                    if (int.TryParse(pastedText, out pastedInt))
                    {
                        ErrorText = string.Empty;
                        pup.IsOpen = false;
                        e.Handled = false;
                    }
                    else
                    {
                        HeaderErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "IncorrectCharacter");
                        ErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "OnlyIntegerAllow");
                        pup.IsOpen = true;
                        // CancelCommand stops the paste itself, and setting Handled keeps other
                        // paste handlers from acting on it.
                        e.CancelCommand();
                        e.Handled = true;
                    }
                    break;                
                case ValidationTextBoxMaskType.IPorHost:

                    if (!Tools.ContainsOnlyDomainLetterOrDigits(pastedText, false))
                    {
                        HeaderErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "IncorrectCharacter");
                        ErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "HostOrIPCharsNotAllow");
                        pup.IsOpen = true;
                        e.CancelCommand();
                        e.Handled = true;
                    }
                    else
                    {
                        ErrorText = string.Empty;
                        pup.IsOpen = false;
                        e.Handled = false;
                    }

                    break;
            }

        }

        void TB_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text arrives one composition at a time, usually a single character, so each
            // keystroke is validated on its own.
            if (e.Text == string.Empty)
            {
                ErrorText = string.Empty;
                pup.IsOpen = false;
                e.Handled = false;
                return;
            }

            switch (mask)
            {
                case ValidationTextBoxMaskType.Integer:

                    int result;
                    // Each character is parsed alone, so digits pass but int.TryParse("-") is
                    // false, so a minus sign is rejected like any other non-digit.
                    if (int.TryParse(e.Text, out result))
                    {
                        ErrorText = string.Empty;
                        pup.IsOpen = false;
                        e.Handled = false;
                    }
                    else
                    {
                        ErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "OnlyIntegerAllow");
                        HeaderErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "IncorrectCharacter");
                        pup.IsOpen = true;
                        // Setting Handled is what keeps the character out of TB; unlike the paste
                        // path, there is no command to cancel.
                        e.Handled = true;
                    }
                    break;                
                case ValidationTextBoxMaskType.IPorHost:

                    if (!Tools.ContainsOnlyDomainLetterOrDigits(e.Text, false))
                    {
                        ErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "HostOrIPCharsNotAllow");
                        HeaderErrorText = ResourceServices.GetResourceText(Application.Current.Resources, "IncorrectCharacter");
                        pup.IsOpen = true;
                        e.Handled = true;
                    }
                    else
                    {
                        ErrorText = string.Empty;
                        pup.IsOpen = false;
                        e.Handled = false;
                    }

                    break;
            }
        }

        void ValidationTextBox_LostFocus(object sender , RoutedEventArgs e)
        {
           // The popup closes when the control loses focus, so an error message does not stay open
           // after focus moves away.
           pup.IsOpen = false;
        }

        #region Mask

        /// <summary>
        /// The property is registered with RegisterAttached but read through the instance wrappers;
        /// its string must name a ValidationTextBoxMaskType member.
        /// </summary>
        public static readonly DependencyProperty MaskProperty = DependencyProperty.RegisterAttached("Mask", typeof (string), typeof(ValidationTextBox));

        public string Mask
        {
            get { return (string)GetValue(MaskProperty); }
            set { SetValue(MaskProperty, value); }
        }

        public ValidationTextBoxMaskType mask
        {
            get
            {
                // Enum.Parse is case-sensitive here and throws ArgumentException for a name that
                // is not a member, so an invalid Mask surfaces at the first keystroke or paste.
                string maskText = GetValue(MaskProperty).ToString();
                return (ValidationTextBoxMaskType) Enum.Parse(typeof (ValidationTextBoxMaskType), maskText);
            }
        }


        void TB_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // As a preview handler, this closes the popup before keyboard focus actually leaves
            // TB.
            pup.IsOpen = false;
        }

        #endregion

        #region MaxLength

        /// <summary>
        /// It is registered under the name "iMaxLength" with a default of 0, which the Loaded
        /// handler treats as no limit.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty = DependencyProperty.RegisterAttached("iMaxLength", typeof (int), typeof(ValidationTextBox),new PropertyMetadata(0));

        public int iMaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }

        #endregion

        #region VText

        public static readonly DependencyProperty VTextProperty = DependencyProperty.RegisterAttached("VText", typeof (string),
                                                                                              typeof(
                                                                                                  ValidationTextBox),new PropertyMetadata(null));

        public string VText
        {
            get { return (string)GetValue(VTextProperty); }
            set { SetValue(VTextProperty, value); }
        }

        #endregion

        #region ErrorText

        /// <summary>
        /// The validators fill this with a localized message on rejection and reset it to an empty
        /// string on accepted input; it stays null until the first validation.
        /// </summary>
        public static readonly DependencyProperty ErrorTextProperty = DependencyProperty.RegisterAttached("ErrorText",
                                                                                                 typeof (string),
                                                                                                 typeof (
                                                                                                     ValidationTextBox),
                                                                                                 new PropertyMetadata(null));

        public string ErrorText
        {
            get { return (string) GetValue(ErrorTextProperty); }
            set { SetValue(ErrorTextProperty, value); }
        }

        #endregion

        #region HeaderErrorText

        /// <summary>
        /// The validators set this to the IncorrectCharacter resource on every rejection and never
        /// clear it, so it keeps its last value after input is accepted.
        /// </summary>
        public static readonly DependencyProperty HeaderErrorTextProperty = DependencyProperty.RegisterAttached("HeaderErrorText",
                                                                                                 typeof (string),
                                                                                                 typeof (
                                                                                                     ValidationTextBox),
                                                                                                 new PropertyMetadata(null));

        public string HeaderErrorText
        {
            get { return (string) GetValue(HeaderErrorTextProperty); }
            set { SetValue(HeaderErrorTextProperty, value); }
        }

        #endregion
    }
}
