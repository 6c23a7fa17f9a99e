/*
 * Holds product entries for display and lays them out in a grid whose column count follows the
 * product list view's width. _product_item carries the product fields, builds tooltip text, and
 * compares items by their joined text. CartesianGrid arranges its children as a UniformGrid, then
 * finds the largest child size and sets Columns to how many of the widest child fit across the
 * list view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;

namespace DalriNor
{
	public class _product_item
	{
        public string FullName { get; set; }
        public string FolderName { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Application { get; set; }
        public string Language { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Two items are equal when their ToString texts match, so items that differ only in
        /// FileName or FolderName count as equal; a null argument throws.
        /// </summary>
        public bool Equal(_product_item x)
        {
            return (ToString()==x.ToString());
        }

        /// <summary>
        /// Folder entries (FolderName set) get no tooltip; other entries get five lines: Name,
        /// FileName, Application, Language and Description.
        /// </summary>
        public string TooltipTxt 
        {
            get
            {
                if (FolderName != null) return null;
                else return Name + "\n" + FileName + "\n" +
                    Application + "\n" + Language + "\n" + 
                    Description ;
            }
        }


        public string ToString ()
        {
            return  FullName + " " + Name + " " +
                    Application + " " + Language+ " " + 
                    Description ;

        }

        public System.Windows.Controls.Image IconUri { get; set; }
    }

    public class CartesianGrid : UniformGrid
    {
        int _columns;
        int _rows;

        public CartesianGrid()
        {
        }
        
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

        }


       protected override Size ArrangeOverride(Size arrangeSize)
       {

            if (DesignerProperties.GetIsInDesignMode(this))
                return arrangeSize;

            // Any failure, such as the presenter or list view not existing yet, falls back to
            // returning the requested size, with the children already arranged.
            try
            {

                // The children are arranged with the current Columns first; the value set below
                // only takes effect on a later layout pass.
                Size arrangesize = base.ArrangeOverride(arrangeSize);

                Size s = MainWindow.thePresenter.productselector.ProductListView.RenderSize;

                double itemWidth = 0;
                double itemHeight = 0;

                for (int i = 0, n = Children.Count; i < n; i++)
                {
                    UIElement item = Children[i];
                    item.UpdateLayout();
                    Size size = item.DesiredSize;

                    // use the largest item width and height to work out the columns and rows
                    if (itemWidth < size.Width)
                    {
                        itemWidth = size.Width;
                    }
                    if (itemHeight < size.Height)
                    {
                        itemHeight = size.Height;
                    }
                }

                // With no children, or only zero-sized ones, Columns is left unchanged, which also
                // avoids dividing by zero.
                if (itemHeight == 0 || itemWidth == 0) return arrangesize;



                _rows = Convert.ToInt32(Math.Floor((this.DesiredSize.Height) / (itemHeight)));

                // For example, a list view 500 wide and a widest item of 120 give Floor(4.17) = 4
                // columns.
                _columns = Convert.ToInt32(Math.Floor((s.Width)/(itemWidth)));

                Columns= _columns;



                return arrangesize;
            }
            catch { };

            return arrangeSize;
            
        }



    }
}
