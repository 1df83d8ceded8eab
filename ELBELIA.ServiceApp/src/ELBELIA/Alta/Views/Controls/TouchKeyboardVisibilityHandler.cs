/*
 * Callback signature that passes a window and the rectangle of it that is covered.
 */
using System.Windows;

namespace ELBELIA.Alta.Views.Controls;

internal delegate void TouchKeyboardVisibilityHandler(Window occludedWindow, Rect occludedRect);
