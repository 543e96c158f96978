/*
 * Draws a thin raised or sunken frame around the control's content using two nested borders: a
 * one-pixel top-left edge and a one-pixel bottom-right edge. OnInitialized builds this nesting
 * once and moves the existing content inside it. UpdateBorder recolours both edges whenever
 * Intensity or Invert changes. The edges are white and black, with Intensity as their alpha, and
 * Invert swaps the two.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace WpfLib.Controls
{
    public class Border3D : UserControl
    {
        private Border TopLeftBorder, BottomRightBorder;
        private bool Invert_;
        /// <summary>
        /// Used as the alpha byte of both edge colours and cast to byte in UpdateBorder, so only
        /// the low eight bits count; for example, 300 gives 44.
        /// </summary>
        private int Intensity_ = 128;
        public Border3D()
        {
        }

        public int Intensity
        {
            get { return Intensity_; }
            set
            {
                if (Intensity_ != value)
                {
                    Intensity_ = value;
                    UpdateBorder();
                }
            }
        }

        public bool Invert
        {
            get { return Invert_; }
            set
            {
                if (Invert_ != value)
                {
                    Invert_ = value;
                    UpdateBorder();
                }
            }
        }


        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Visibility = Visibility.Visible;

            Border topLeftBorder = new Border();
            topLeftBorder.BorderThickness = new Thickness(1, 1, 0, 0);
            Border bottomRightBorder = new Border();
            bottomRightBorder.BorderThickness = new Thickness(0, 0, 1, 1);
            // Content is read before it is replaced, so content set earlier (for example in XAML)
            // ends up in the innermost ContentPresenter instead of being dropped.
            object savedObj = Content;
            ContentPresenter contentPresenter = new ContentPresenter();
            Content = topLeftBorder;
            topLeftBorder.Child = bottomRightBorder;
            bottomRightBorder.Child = contentPresenter;
            contentPresenter.Content = savedObj;
            BottomRightBorder = bottomRightBorder;
            TopLeftBorder = topLeftBorder;
            UpdateBorder();
        }

        private void UpdateBorder()
        {
            byte topLeft = 0xff;
            byte bottomRight = 0x00;
            if (Invert_)
            { topLeft = 0x00; bottomRight = 0xff; }
            // The setters can run before OnInitialized has created the borders, and the null
            // checks skip recolouring then; the final call in OnInitialized applies whatever
            // values were stored by that time.
            if (TopLeftBorder != null)
                TopLeftBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Intensity_, topLeft, topLeft, topLeft));
            if (BottomRightBorder != null)
                BottomRightBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)Intensity_, bottomRight, bottomRight, bottomRight));
        }

    }
}
