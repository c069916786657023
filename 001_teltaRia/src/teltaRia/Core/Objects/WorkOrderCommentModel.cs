using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace teltaRia.Core.Objects
{
    // the comments of a work order, bound as "List" by the comments page
    public class WorkOrderCommentModel
    {
        readonly string workOrderOID;

        public ObservableCollection<NSWorkOrderCommentDataItem> List { get; private set; }

        public WorkOrderCommentModel(string workOrderOID)
        {
            this.workOrderOID = workOrderOID;
            List = new ObservableCollection<NSWorkOrderCommentDataItem>();
        }

        public void AddItemScraping(NSWorkOrderCommentDataItem item)
        {
            List.Add(item);
        }

        // loads the work order's comments from the server, oldest first, in the background
        public void StartScraping()
        {
            Task.Run(() =>
            {
                try
                {
                    var comments = AppVALVIVIO.restServiceManager.GetWorkOrderComments(workOrderOID);
                    if (comments == null)
                    {
                        return;
                    }
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        List.Clear();
                        foreach (var c in comments.OrderBy(x => x.ActualDate))
                        {
                            List.Add(new NSWorkOrderCommentDataItem() { ActualDate = c.ActualDate, Comment = c.Comment, IsMe = false });
                        }
                    });
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
