/*
 * Carries one page of BexioLogModel rows for the log grid, with paging totals from
 * BasePagedListModel.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioLogListModel : BasePagedListModel<BexioLogModel>
{
}
