/*
 * Runs as a nopCommerce scheduled task that first confirms the plugin is installed, then exports
 * orders to Bexio, then prunes old log records and old document files. Each stage has its own
 * try/catch, so a failure is written to the nopCommerce logger and the later stages still run.
 */
using MelveVo.Plugin.Misc.BexioAccounting.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.BexioAccounting
{
    public class BexioAccountingTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;
        private readonly IBexioAccountingService _bexioAccountingService;
        private readonly IBexioLogService _logService;
        private readonly ILogger _logger;

        public BexioAccountingTask(IPluginService pluginService, IBexioAccountingService bexioAccountingService, IBexioLogService logService, ILogger logger)
        {
            _pluginService = pluginService;
            _bexioAccountingService = bexioAccountingService;
            _logService = logService;
            _logger = logger;
        }

        public async Task ExecuteAsync()
        {
            try
            {
                // The descriptor is looked up by PluginLog.SystemName. If none is found, or it is
                // not installed, the task ends before calling any plugin service.
                var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
                if (plugin is null || !plugin.Installed)
                    return;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Plugin.Misc.BexioAccounting - Task: questa durante ExecuteAsync", ex);
                // A failed lookup also ends the run, because installation cannot be confirmed.
                return;
            }

            try
            {
                await _bexioAccountingService.ExportOrdersAsync();
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Plugin.Misc.BexioAccounting - Task: questa durante ExecuteAsync", ex);
            }

            // Cleanup runs even when the export above threw.
            try
            {
                await _logService.DeleteOldRecordsAsync(); //log deletion
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Plugin.Misc.BexioAccounting - LogService: questa durante ExecuteAsync", ex);
            }

            try
            {
                // This call is synchronous, so it is not awaited. Its exceptions are still caught
                // below.
                _bexioAccountingService.DeleteOldDocumentFiles(); //Clean documents folders for doc file download.
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync("Plugin.Misc.BexioAccounting - Task: questa durante DeleteOldDocumentFiles", ex);
            }
        }
    }
}
