using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>
    /// The Recent list, newest first, kept in the data store's "recent" collection. It is also
    /// the IRecentList, so the main window shows what every other window adds; bind it once as
    /// a singleton and IRecentList to that instance.
    /// </summary>
    public class RecentViewModel : IRecentList
    {
        private const string CollectionName = "recent";

        public RecentViewModel()
        {
            // The store keeps insertion order, the list shows the newest first.
            foreach (var record in Store.FindAll().Reverse())
                Items.Add(Hook(new FileRecentItem(record.FileName, record.FileType, record.AddedTime) { StoreId = record.Id }));
            ClearCommand = new DelegateCommand(Clear);
        }

        private static LocalCollection<RecentRecord> Store => LocalDatabase.Default.GetCollection<RecentRecord>(CollectionName);

        public ObservableCollection<IRecentItem> Items { get; } = new ObservableCollection<IRecentItem>();

        IEnumerable<IRecentItem> IRecentList.Items => Items;

        public ICommand ClearCommand { get; }

        /// <summary>Puts the item on top; an older entry for the same file is dropped.</summary>
        public void Add(IRecentItem Item)
        {
            if (Item is FileRecentItem file)
            {
                foreach (var old in Items.OfType<FileRecentItem>().Where(M => string.Equals(M.FileName, file.FileName, StringComparison.OrdinalIgnoreCase)).ToList())
                    Remove(old);
                file.StoreId = Store.Insert(new RecentRecord { FileName = file.FileName, FileType = file.FileType, AddedTime = file.AddedTime });
            }
            Items.Insert(0, Hook(Item));
        }

        private IRecentItem Hook(IRecentItem Item)
        {
            Item.RemoveRequested += () => Remove(Item);
            return Item;
        }

        private void Remove(IRecentItem Item)
        {
            if (!Items.Remove(Item)) return;
            if (Item is FileRecentItem file && file.StoreId > 0)
                Store.Delete(file.StoreId);
        }

        private void Clear()
        {
            Items.Clear();
            Store.DeleteAll();
        }
    }
}
