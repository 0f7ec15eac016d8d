/*
 * Paged grid result of BexioOrderSyncModel rows that adds nothing to its base.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.BexioAccounting.Models;

public record BexioOrderSyncListModel : BasePagedListModel<BexioOrderSyncModel>
{
}
