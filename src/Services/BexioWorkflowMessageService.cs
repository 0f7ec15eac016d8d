namespace MelveVo.Plugin.Misc.BexioAccounting;

/// <summary>
/// The plug-in's message templates
/// </summary>
public static class BexioWorkflowMessageService
{
    public const string INVOICE_TEMPLATE_NAME = BexioAccountingDefaults.InvoiceEmailTemplateName;
}
