/*
 * Binds a ReactiveList of social search results to Android list rows, showing each item's name and
 * skills text, or a single "no boards found" message for an item whose Id is null. Such
 * placeholder items are also reported as disabled so they cannot be selected. The Filter required
 * by IFilterable is created on first access and given the list held at that moment.
 */
using System;
using Android.Views;
using Android.Widget;
using CaptivatePrime.Model;
using ReactiveUI;
using CaptivatePrime.Utils;
using Android.Content;
using Android.Content.Res;

namespace CaptivatePrime.Droid
{
	/// <summary>
	/// Holds the list by reference, so Count and the row contents reflect its current contents each
	/// time the list view asks.
	/// </summary>
	public class CustomBoardListAdapter : BaseAdapter<SocialSearchObject>, IFilterable
    {
		ReactiveList<SocialSearchObject> _originalItems;
        CustomArrayFilter arrayFilter;
		private Context sContext;



        public ReactiveList<SocialSearchObject> OriginalItems
		{
			get { return _originalItems; }
			set { _originalItems = value; }
		}

		public CustomBoardListAdapter(Context context, ReactiveList<SocialSearchObject> list) 
		{	
			_originalItems = list;
			sContext = context;
		}

		public override SocialSearchObject this[int position]  {  
			get 
			{ 
				return _originalItems[position];  
			} 
		}
       
		public override int Count
		{
			get {   					
				return _originalItems.Count;  	
			}
		}

	   public override long GetItemId(int position)
		 {
			    // The position doubles as the item id, so ids change whenever items shift in the
			    // list.
			    return position;
		 } 
        public override bool IsEnabled(int position)
        {
            // A null Id marks the placeholder row, which the list view then treats as not
            // clickable.
            if (OriginalItems[position].Id == null)
            {
                return false;
            }
            return true;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
		{
			View row=convertView; 
			try {

				// Recycled rows are reused as they are, which is why each branch below sets the
				// visibility of all three views rather than only the ones it shows.
				if (row == null) {
					row = LayoutInflater.From(sContext).Inflate(Resource.Layout.listview_custom_row, parent, false);

				}

				//a reference to the TextView

				var mInformationTextView = row.FindViewById<TextView>(Resource.Id.textItemName);
				var resultTextView=row.FindViewById<TextView> (Resource.Id.textSkills);
				var popularItemsTextView = row.FindViewById<TextView>(Resource.Id.popularItemsTextView);

                if (OriginalItems[position].Id == null)
                {

                    popularItemsTextView.Text = Resources.Strings.NoBoardsFound;
                    mInformationTextView.Visibility = ViewStates.Gone;
                    resultTextView.Visibility = ViewStates.Gone;
                    popularItemsTextView.Visibility = ViewStates.Visible;


                }
                else {
                    mInformationTextView.Text = OriginalItems[position].Name;
                    resultTextView.Text = Helper.Instance.PopulateSkills(OriginalItems[position].BoardDetails?.Skills);
                    mInformationTextView.Visibility = ViewStates.Visible;
                    resultTextView.Visibility = ViewStates.Visible;
                    popularItemsTextView.Visibility = ViewStates.Gone;
                }

				// Row height is forced from a dimension resource on every bind; any exception
				// while binding is swallowed and the row is returned as it stands.
				row.LayoutParameters.Height =(int) sContext.Resources.GetDimension(Resource.Dimension.listitem_height);
			} catch (Exception) {
				
			}

			return row;
		}

		public Filter Filter
		{
			get {
                // Created once; assigning OriginalItems later does not update the filter's
                // OriginalData.
                if (arrayFilter == null)
                {
                    arrayFilter = new CustomArrayFilter()
                    {
                        OriginalData = OriginalItems
                    };
                }
				return arrayFilter;
			}
		}
	}


	public class CustomArrayFilter : Filter
	{
		ReactiveList<SocialSearchObject> _originalData;

		public ReactiveList<SocialSearchObject> OriginalData
		{
			get { return _originalData; }
			set { _originalData = value;}
		}

		protected override Filter.FilterResults PerformFiltering(Java.Lang.ICharSequence constraint)
		{	
			Filter.FilterResults results = new Filter.FilterResults();

            return results;
		}

		protected override void PublishResults(Java.Lang.ICharSequence constraint, Filter.FilterResults results)
		{


		}
    }
}
