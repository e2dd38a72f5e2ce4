/*
 * Lets XAML bind a string to a Run through BoundText; the change callback copies each new value
 * into the Run's Text.
 */
using System.Windows;
using System.Windows.Documents;

namespace ElneRel.Controls
{
    public class BindableRun : Run
    {
        public static readonly DependencyProperty BoundTextProperty = DependencyProperty.Register("BoundText", typeof(string), typeof(BindableRun),
    new PropertyMetadata(onBoundTextChanged));

        /// <summary>
        /// The copy runs one way only: setting Text directly does not update BoundText.
        /// </summary>
        static void onBoundTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Run)d).Text = (string)e.NewValue;
        }

        public string BoundText
        {
            get { return (string)GetValue(BoundTextProperty); }
            set { SetValue(BoundTextProperty, value); }
        }
    }
}
