/*
 * A user control that shows a hint whose Text is a dependency property, so XAML can bind or style
 * it; the text defaults to an empty string.
 */
using System.Windows;
using System.Windows.Controls;

namespace GarriVik
{
    /// <summary>
    /// Interaction logic for HintBanner.xaml
    /// </summary>
    public partial class HintBanner : UserControl
    {
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public HintBanner()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The CLR Text property only wraps GetValue and SetValue, so bindings bypass it and any
        /// logic added there would not run.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(HintBanner),
            new PropertyMetadata(string.Empty));
    }
}
