namespace SimpleFileBrowser
{
	/// <summary>
	/// Signature for item clicks. The ListItem passed in is a recycled view, so its content is
	/// whatever SetItemContent last assigned, not a fixed dataset entry.
	/// </summary>
	public delegate void OnItemClickedHandler( ListItem item );

	// View Adapters are basically Adapters that are used in conjuction with recyclable scroll views (such as ListView)
	// Adapters are simple bridges between a dataset and ScrollViews. Whenever a ListViewItem pops up in the list view,
	// ListView requests its adapter to supply it with the content the ListViewItem should display. Similarly, whenever
	// a ListViewItem goes out of screen, it is passed back to the adapter so that the adapter can use the ListViewItem
	// to display some other content in the future

	// IListViewAdapter is the communication medium between an adapter and its ListView
	// Currently, any adapter can work with any list view (as long as they implement IListViewAdapter)
	public interface IListViewAdapter
	{
		// ListItem's OnClick event refers to this delegate, which will be FileBrowser's OnItemClicked function
		OnItemClickedHandler OnItemClicked { get; set; }

		// Number of items in the dataset
		int Count { get; }

		// Returns the height of an item in the list view
		float ItemHeight { get; }

		// Creates a new item to be used in the ListView
		ListItem CreateItem();

		// Whenever a ListItem is navigated to, its adapter is requested to display the content at the navigated position
		// in the item's UI
		void SetItemContent( ListItem item );
	}
}
