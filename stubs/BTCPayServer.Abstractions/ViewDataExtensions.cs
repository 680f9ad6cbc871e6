// Stand-in for the host's navigation helper: records which menu entry a page belongs to.
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace BTCPayServer.Abstractions.Extensions;

public static class ViewDataExtensions
{
    public static void SetActivePage(this ViewDataDictionary viewData, string activePage, string category)
    {
        viewData["ActivePage"] = activePage;
        viewData["ActiveCategory"] = category;
    }
}
