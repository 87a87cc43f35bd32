/*
 * Lets the user scroll a ScrollViewer by pressing the left button on its content and dragging
 * vertically, switched on per viewer with the attached IsDraggable property. Turning it on
 * subscribes three preview mouse handlers. The press arms tracking, a move past a 5-unit threshold
 * captures the mouse and scrolls, and the release or a move with the button up ends the drag. The
 * drag state lives in static fields shared by every viewer, so only one drag is tracked at a time.
 * Presses on scrollbar parts, text boxes, password boxes and date pickers are left alone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace evreto
{
    public static class ScrollDragger
    {
        public static readonly DependencyProperty IsDraggableProperty =
            DependencyProperty.RegisterAttached("IsDraggable", typeof(bool), typeof(ScrollDragger),
                new PropertyMetadata(false, OnIsDraggableChanged));

        public static bool GetIsDraggable(DependencyObject obj) => (bool)obj.GetValue(IsDraggableProperty);
        public static void SetIsDraggable(DependencyObject obj, bool value) => obj.SetValue(IsDraggableProperty, value);

        /// <summary>
        /// _isDragging turns true only after the threshold is crossed; _activeScrollViewer stays
        /// set from an accepted press until release.
        /// </summary>
        private static bool _isDragging = false;
        private static Point _startPoint;
        private static double _startVerticalOffset;
        private static ScrollViewer? _activeScrollViewer = null;

        private static void OnIsDraggableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only ScrollViewer targets get handlers; on any other element the value is stored and
            // ignored. The callback runs only when the value actually changes, so handlers are not
            // added twice.
            if (d is ScrollViewer scrollViewer)
            {
                if ((bool)e.NewValue)
                {
                    scrollViewer.PreviewMouseLeftButtonDown += ScrollViewer_PreviewMouseLeftButtonDown;
                    scrollViewer.PreviewMouseMove += ScrollViewer_PreviewMouseMove;
                    scrollViewer.PreviewMouseLeftButtonUp += ScrollViewer_PreviewMouseLeftButtonUp;
                }
                else
                {
                    scrollViewer.PreviewMouseLeftButtonDown -= ScrollViewer_PreviewMouseLeftButtonDown;
                    scrollViewer.PreviewMouseMove -= ScrollViewer_PreviewMouseMove;
                    scrollViewer.PreviewMouseLeftButtonUp -= ScrollViewer_PreviewMouseLeftButtonUp;
                }
            }
        }

        private static void ScrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer)) return;

            // If user clicked on scrollbar, thumb, or repeat buttons, don't start native dragger
            if (e.OriginalSource is DependencyObject origSource && IsScrollBarElement(origSource))
            {
                return;
            }

            // Don't hijack clicks on text boxes, password boxes or date pickers
            if (e.OriginalSource is System.Windows.Controls.TextBox || 
                e.OriginalSource is System.Windows.Controls.PasswordBox || 
                e.OriginalSource is System.Windows.Controls.DatePicker)
            {
                return;
            }

            _activeScrollViewer = scrollViewer;
            _startPoint = e.GetPosition(scrollViewer);
            _startVerticalOffset = scrollViewer.VerticalOffset;
            // Arming does not capture the mouse, so a plain click still reaches buttons inside the
            // viewer.
            _isDragging = false;
        }

        private static void ScrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Also covers a release the up handler never saw: the next move with the button up
            // clears the state.
            if (_activeScrollViewer == null || e.LeftButton != MouseButtonState.Pressed)
            {
                if (_isDragging && _activeScrollViewer != null)
                {
                    _activeScrollViewer.ReleaseMouseCapture();
                }
                _activeScrollViewer = null;
                _isDragging = false;
                return;
            }

            Point currentPoint = e.GetPosition(_activeScrollViewer);
            // Example: a press at Y=100 with offset 40, then a move to Y=130, gives a delta of 30,
            // which passes the threshold. The offset becomes 40-30=10, so the content follows the
            // pointer.
            double delta = currentPoint.Y - _startPoint.Y;

            // Require a minimum threshold to avoid interrupting button clicks
            if (!_isDragging && Math.Abs(delta) > 5.0)
            {
                _isDragging = true;
                // Capture keeps move and up events coming to this viewer after the pointer leaves
                // it.
                _activeScrollViewer.CaptureMouse();
            }

            if (_isDragging)
            {
                double newOffset = _startVerticalOffset - delta;
                _activeScrollViewer.ScrollToVerticalOffset(newOffset);
            }
        }

        private static void ScrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_activeScrollViewer != null)
            {
                if (_isDragging)
                {
                    _activeScrollViewer.ReleaseMouseCapture();
                    _isDragging = false;
                }
                _activeScrollViewer = null;
            }
        }

        /// <summary>
        /// Walks visual parents from the hit element to the root and returns true at the first
        /// ScrollBar, Thumb or RepeatButton.
        /// </summary>
        private static bool IsScrollBarElement(DependencyObject element)
        {
            DependencyObject? current = element;
            while (current != null)
            {
                if (current is System.Windows.Controls.Primitives.ScrollBar ||
                    current is System.Windows.Controls.Primitives.Thumb ||
                    current is System.Windows.Controls.Primitives.RepeatButton)
                {
                    return true;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }
    }
}
