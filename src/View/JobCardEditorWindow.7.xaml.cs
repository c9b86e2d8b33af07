using Dapper;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using InvPlusDBProvider;
using InventoryPlusPlugIn;
using JobCardPlugin.Data;

namespace JobCardPlugin.View
{
    public partial class JobCardEditorWindow : DevExpress.Xpf.Core.ThemedWindow
    {
    }
}
