// Stand-in for the Xamarin.Forms.Extended.InfiniteScrolling package, which is not served here:
// a collection that loads more items on demand and the ListView behaviour that asks it to.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace Xamarin.Forms.Extended
{
    interface IInfiniteScrollLoader
    {
        bool CanLoadMore();
        Task LoadMoreAsync();
    }

    public class InfiniteScrollCollection<T> : ObservableCollection<T>, IInfiniteScrollLoader
    {
        public Func<Task<IEnumerable<T>>> OnLoadMore { get; set; }

        public Func<bool> OnCanLoadMore { get; set; }

        public void AddRange(IEnumerable<T> items)
        {
            // A copy first: callers may hand in a collection that they refill on the next load.
            foreach (var item in new List<T>(items))
                Add(item);
        }

        bool IInfiniteScrollLoader.CanLoadMore() => OnCanLoadMore == null || OnCanLoadMore();

        async Task IInfiniteScrollLoader.LoadMoreAsync()
        {
            var items = OnLoadMore == null ? null : await OnLoadMore();
            if (items != null)
                AddRange(items);
        }
    }

    /// <summary>
    /// Attached to a ListView: when its last item appears, no load is running and the items
    /// source (an InfiniteScrollCollection) can load more, it loads its next batch.
    /// </summary>
    public class InfiniteScrollBehavior : Behavior<ListView>
    {
        public static readonly BindableProperty IsLoadingMoreProperty =
            BindableProperty.Create(nameof(IsLoadingMore), typeof(bool), typeof(InfiniteScrollBehavior), false);

        public bool IsLoadingMore
        {
            get => (bool)GetValue(IsLoadingMoreProperty);
            set => SetValue(IsLoadingMoreProperty, value);
        }

        bool m_Loading;

        protected override void OnAttachedTo(ListView bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.ItemAppearing += OnItemAppearing;
        }

        protected override void OnDetachingFrom(ListView bindable)
        {
            bindable.ItemAppearing -= OnItemAppearing;
            base.OnDetachingFrom(bindable);
        }

        async void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            var list = (ListView)sender;
            if (IsLoadingMore || m_Loading || !(list.ItemsSource is System.Collections.IList items) || items.Count == 0
                || !Equals(items[items.Count - 1], e.Item) || !(list.ItemsSource is IInfiniteScrollLoader loader)
                || !loader.CanLoadMore())
                return;
            m_Loading = true;
            try
            {
                await loader.LoadMoreAsync();
            }
            finally
            {
                m_Loading = false;
            }
        }
    }
}
