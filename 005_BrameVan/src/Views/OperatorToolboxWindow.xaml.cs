using System.Windows;
using System.Windows.Input;

namespace BrameVan.Views
{
    public partial class OperatorToolboxWindow : Window
    {
        public OperatorToolboxWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Custom title bar drag handling — allows moving the window.
        /// </summary>
        public void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts DragMove, which blocks until the button is released;
            // later clicks of a double-click are ignored.
            if (e.ClickCount == 1)
                DragMove();
        }

        /// <summary>
        /// Close button — closes the window.
        /// </summary>
        public void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
