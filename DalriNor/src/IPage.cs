using System.Windows.Input;

namespace DalriNor
{
    /// <summary>
    /// A page of PagePresenter's page list.
    /// </summary>
    public interface IPage
    {
        void Show();
        void Hide();
        void Search(string searchstr);
        void UserControl_PreviewKeyUp(object sender, KeyEventArgs e);
        bool IsSearchable();
    }

    /// <summary>
    /// The index of each page in PagePresenter's page list.
    /// </summary>
    public enum Pages
    {
        CONNECTION = 0,
        SELECT_REPORT = 1,
        PARAMETER_OVERVIEW = 2,
        PRINT_ECL = 3,
        PRODUCT_SELECTOR = 4,
        PRODUCT_TEST = 5,
        READ_LOG = 6,
        ADV_M_BUS = 7,
        SETTINGS = 8
    }
}
