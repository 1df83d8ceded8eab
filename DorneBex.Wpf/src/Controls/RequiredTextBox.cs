using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorneBex.Wpf.Controls;

/// <summary>
/// Takes keyboard focus while it is empty, visible and loaded, and no other TextBox has focus.
/// </summary>
public class RequiredTextBox : TextBox
{
    public RequiredTextBox()
    {
        // Focus cannot be taken before load, so the first attempt waits for Loaded.
        Loaded += OnLoad;

        IsVisibleChanged += WhenVisibilityChanges;

        // this textbox control has its own style
        if(TryFindResource("DefaultTextBoxStyle") is Style style)
        {
            Style = style;
        }
        else if(TryFindResource(typeof(TextBox)) is Style textBoxStyle)
        {
            Style = textBoxStyle;
        }
    }

    public void InvalidateFocus()
    {
        // the reason here is that we do want focus to be in this textbox control if the text is empty
        // however, if text has already been typed into this textbox (which is a requirement), we do NOT want
        // to have focus stolen when switching tabs or root views
        // this check fixes that issue
        // we also want to check other UI elements to see if another TextBox already has the focus..
        if(string.IsNullOrEmpty(Text) && IsVisible && IsLoaded &&
           Keyboard.FocusedElement is not TextBox)
        {
            // Focus can fail, for example when the control is not focusable, and that result is
            // ignored.
            _ = Focus();
        }
    }

    protected void OnLoad(object sender, EventArgs e)
    {
        InvalidateFocus();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);

        // Losing focus while still empty pulls it straight back, unless the focus went to another
        // TextBox.
        InvalidateFocus();
    }

    // when a different textbox control is not visible, and we switch views, then this
    // textbox will have focus stolen - even though a text input is not empty
    private void WhenVisibilityChanges(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Runs on both show and hide; the IsVisible check makes the hide case do nothing.
        InvalidateFocus();
    }
}
