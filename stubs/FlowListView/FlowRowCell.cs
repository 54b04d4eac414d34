/*
 * Stand-in for the DLToolkit.Forms.Controls.FlowListView package: the cell of one FlowListView
 * row. It lays its row's items out in a grid of FlowColumnCount equal columns.
 */
using System.Collections.Generic;
using Xamarin.Forms;

namespace DLToolkit.Forms.Controls
{
    class FlowRowCell : ViewCell
    {
        readonly FlowListView owner;

        public FlowRowCell(FlowListView owner)
        {
            this.owner = owner;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            var grid = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
            var columns = System.Math.Max(1, owner.FlowColumnCount);
            for (int i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }
            if (BindingContext is List<object> row)
            {
                for (int i = 0; i < row.Count && i < columns; i++)
                {
                    grid.Children.Add(owner.CreateColumnView(row[i]), i, 0);
                }
            }
            View = grid;
        }
    }
}
