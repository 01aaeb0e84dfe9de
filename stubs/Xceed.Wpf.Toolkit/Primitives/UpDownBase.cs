// Replaces Xceed.Wpf.Toolkit.Primitives.UpDownBase<T> of the Extended WPF Toolkit (Xceed.Wpf.Toolkit.dll):
// a text box with up/down buttons holding a Value that binds two-way by default and raises ValueChanged.
// Typed text is taken on Enter or when the box loses focus; Up/Down keys and the buttons step the value.
// Parsing, formatting and stepping are left to the derived control.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit.Primitives
{
    [TemplatePart(Name = PART_TextBox, Type = typeof(TextBox))]
    [TemplatePart(Name = PART_IncreaseButton, Type = typeof(ButtonBase))]
    [TemplatePart(Name = PART_DecreaseButton, Type = typeof(ButtonBase))]
    public abstract class UpDownBase<T> : Control
    {
        internal const string PART_TextBox = "PART_TextBox";
        internal const string PART_IncreaseButton = "PART_IncreaseButton";
        internal const string PART_DecreaseButton = "PART_DecreaseButton";

        private TextBox m_textBox;

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((UpDownBase<T>)d).OnValueChanged((T)e.OldValue, (T)e.NewValue),
                (d, v) => ((UpDownBase<T>)d).OnCoerceValue((T)v)));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<object>), typeof(UpDownBase<T>));

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            m_textBox = GetTemplateChild(PART_TextBox) as TextBox;
            if (m_textBox != null)
            {
                m_textBox.Text = ConvertValueToText(Value);
                m_textBox.LostFocus += (s, e) => CommitText();
                // Handled on the inner box, so a PreviewKeyDown handler on the control itself
                // that marks Up/Down as handled stops the stepping.
                m_textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            var increase = GetTemplateChild(PART_IncreaseButton) as ButtonBase;
            if (increase != null)
            {
                increase.Click += (s, e) => { CommitText(); OnIncrement(); };
            }
            var decrease = GetTemplateChild(PART_DecreaseButton) as ButtonBase;
            if (decrease != null)
            {
                decrease.Click += (s, e) => { CommitText(); OnDecrement(); };
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            // Focus() on the control lands in its text box.
            if (m_textBox != null && e.NewFocus == this)
            {
                m_textBox.Focus();
                m_textBox.SelectAll();
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    CommitText();
                    OnIncrement();
                    e.Handled = true;
                    break;
                case Key.Down:
                    CommitText();
                    OnDecrement();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    CommitText();
                    break;
            }
        }

        /// <summary>Takes the typed text as the new value; text that does not parse is replaced by the value's text.</summary>
        private void CommitText()
        {
            if (m_textBox == null)
            {
                return;
            }
            T parsed;
            if (TryParseText(m_textBox.Text, out parsed))
            {
                Value = parsed;
            }
            m_textBox.Text = ConvertValueToText(Value);
        }

        protected virtual void OnValueChanged(T oldValue, T newValue)
        {
            if (m_textBox != null)
            {
                m_textBox.Text = ConvertValueToText(newValue);
            }
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(oldValue, newValue, ValueChangedEvent));
        }

        protected void RefreshText()
        {
            if (m_textBox != null)
            {
                m_textBox.Text = ConvertValueToText(Value);
            }
        }

        protected virtual T OnCoerceValue(T value)
        {
            return value;
        }

        protected abstract bool TryParseText(string text, out T value);
        protected abstract string ConvertValueToText(T value);
        protected abstract void OnIncrement();
        protected abstract void OnDecrement();
    }
}
