/*
 * A WPF user control that hosts a set of pages as children of pageList and moves between them by
 * index. The field selectedElement is the shared cursor: the next and back buttons, NavigateTo,
 * Search and key forwarding all read the child at that index and cast it to IPage. Each change of
 * index hides the current page and shows the new one. EnsureState then recomputes the buttons from
 * selectedElement and navigation_lock. Language changes rewrite the help tooltip text.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for PagePresenter.xaml
    /// </summary>
    public partial class PagePresenter : UserControl
    {
        #region member variables
        #endregion

        #region constructor
        /// <summary>
        /// Creates the UserControl PagePresenter
        /// </summary>
        public PagePresenter()
        {
            InitializeComponent();

            // This runs before the design-mode check, so the slide also starts inside the
            // designer.
            DynoAnimator.RunSlideFunction(this, 4000, 0, 1000, "x", 7.0f);

            //if we are in the designer we do not want to hook up the language handling
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                // Returning here means the designer never subscribes to the Languages singleton.
                return;
            }

            Languages.Instance.PropertyChanged += new PropertyChangedEventHandler(Language_PropertyChanged);
            // The handler is called once with null arguments so the current language is applied at
            // startup; the handler ignores both arguments.
            this.Language_PropertyChanged(null, null);
        }
        #endregion

        #region ui functions


        /// <summary>
        /// Each element's Name is the lookup key. A result that is empty or equals the key counts
        /// as untranslated and leaves the element unchanged. Types are compared exactly, so
        /// subclasses of TextBlock or ToolTip and all other types are skipped.
        /// </summary>
        private void LanguageReplacer(FrameworkElement[] ui_elements)
        {
            foreach (FrameworkElement fe in ui_elements)
            {
                string id = fe.Name;
                string translation = Languages.Instance.getTool_text(id);

                if ("" == translation || translation == id) continue;

                if (fe.GetType() == typeof(TextBlock))
                {
                    (fe as TextBlock).Text = translation;
                }
                else if (fe.GetType() == typeof(ToolTip))
                {
                    (fe as ToolTip).Content = translation;
                }
            }
        }

        void Language_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only this tooltip is translated. To translate another element, add it here with a
            // Name that matches its translation key.
            var ui_elements = new FrameworkElement[] 
            {
                tl_tt_HelpInfo
            };

            this.LanguageReplacer(ui_elements);
        }

        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            IPage cur_page = pageList.Children[selectedElement] as IPage;
            Trace.Instance.AddTraceLine("Nav Next, from " + selectedElement, TraceLevel.DEBUG_VERBOSE);

            selectedElement++;
            // Next steps exactly one index forward and forces the new child visible before showing
            // it.
            pageList.Children[selectedElement].Visibility = Visibility.Visible;
            IPage next_page = pageList.Children[selectedElement] as IPage;
            // EnsureState runs before Hide and Show, so the buttons already reflect the new index.
            EnsureState();
            cur_page.Hide();
            next_page.Show();
        }
        public void NavigateTo(Pages page)
        {
            // The enum value is used directly as a child index, so the order of Pages must match
            // the order of children in pageList.
            NavigateTo((int)page);
        }

        public void NavigateTo(int index)
        {
            IPage cur_page = pageList.Children[selectedElement] as IPage;
            Trace.Instance.AddTraceLine("Nav To " + index + " , from " + cur_page, TraceLevel.DEBUG_VERBOSE);

            // This jumps to any index with no slide animation and without setting Visibility,
            // unlike the button handlers.
            selectedElement = index;
            IPage next_page = pageList.Children[selectedElement] as IPage;
            EnsureState();
            cur_page.Hide();
            next_page.Show();
        }

        public void Search(string s)
        {
            IPage cur_page = pageList.Children[selectedElement] as IPage;
            // The search goes only to the page that is currently selected.
            cur_page.Search(s);
        }

        private void EnsureState()
        {
            // The back button is hidden on the first page and on the product selector; the next
            // button shows only on the report selection and the product selector.
            if (selectedElement > 0 && selectedElement != (int)Pages.PRODUCT_SELECTOR) PreBtn.Visibility = Visibility.Visible;
            else PreBtn.Visibility = Visibility.Hidden;

            if (selectedElement == (int)Pages.SELECT_REPORT || selectedElement == (int)Pages.PRODUCT_SELECTOR) NextBtn.Visibility = Visibility.Visible;
            else NextBtn.Visibility = Visibility.Hidden;

            // The lock is applied separately from visibility, so a button can be visible but
            // disabled and dimmed to 0.2 opacity.
            bool enable = true;
            double opacity = 1.0;
            if (navigation_lock)
            {
                enable = false;
                opacity = 0.2;
            }

            PreBtn.IsEnabled = enable;
            PreBtn.Opacity = opacity;

            NextBtn.IsEnabled = enable;
            NextBtn.Opacity = opacity;
        }

        private void PreBtn_Click(object sender, RoutedEventArgs e)
        {
            IPage cur_page = pageList.Children[selectedElement] as IPage;
            Trace.Instance.AddTraceLine("Nav Back, from " + cur_page, TraceLevel.DEBUG_VERBOSE);

            // The outgoing page is animated before selectedElement changes, so it still refers to
            // the current child.
            DynoAnimator.RunSlideFunction(pageList.Children[selectedElement], 0, 2000, 800, "x", 7.0f);
            // Back does not always step one index down: PARAMETER_OVERVIEW returns to CONNECTION,
            // and READ_LOG, ADV_M_BUS and SETTINGS all return to PARAMETER_OVERVIEW.
            if (selectedElement == (int)Pages.PARAMETER_OVERVIEW) selectedElement = (int)Pages.CONNECTION;
            else if (selectedElement == (int)Pages.READ_LOG) selectedElement = (int)Pages.PARAMETER_OVERVIEW;
            else if (selectedElement == (int)Pages.ADV_M_BUS) selectedElement = (int)Pages.PARAMETER_OVERVIEW;
            else if (selectedElement == (int)Pages.SETTINGS) selectedElement = (int)Pages.PARAMETER_OVERVIEW;
            else if (selectedElement == (int)Pages.PRINT_ECL)
            {
                // PRINT_ECL returns to the read-log page when MainWindow reports it was opened from
                // there, otherwise to the page one index below.
                if (MainWindow.prevPageWasReadLog)
                {
                    selectedElement = (int)Pages.READ_LOG;
                }
                else
                {
                    selectedElement--;
                }
            }
            else selectedElement--;

            // The incoming page slides in from the opposite side. Here EnsureState runs after
            // Show, not before it as in the other navigation paths.
            DynoAnimator.RunSlideFunction(pageList.Children[selectedElement], -2000, 0, 800, "x", 7.0f);
            IPage next_page = pageList.Children[selectedElement] as IPage;
            cur_page.Hide();
            next_page.Show();
            EnsureState();
        }

        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            IPage cur_page = pageList.Children[selectedElement] as IPage;
            // Key releases are forwarded to whichever page is selected.
            cur_page.UserControl_PreviewKeyUp(sender, e);
        }
        
        #endregion

        /// <summary>
        /// Passing true disables and dims both buttons until this is called again with false.
        /// EnsureState applies the change immediately.
        /// </summary>
        public void NavigationControl(bool must_lock)
        {
            this.navigation_lock = must_lock;
            EnsureState();
        }

        private void showHelp(object sender, RoutedEventArgs e)
        {
            MainWindow.showHelp();
        }
        
        
        /// <summary>
        /// This field is read only by EnsureState and set only through NavigationControl.
        /// </summary>
        private bool navigation_lock = false;
        /// <summary>
        /// Holds the currently selected element
        /// </summary>
        private int selectedElement = 0;


    }
}
