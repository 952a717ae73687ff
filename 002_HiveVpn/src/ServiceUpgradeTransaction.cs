namespace Hive.Vpn;

public static class ServiceUpgradeTransaction
{
    /// <summary>
    /// Stops the service, repoints it and starts it, then asks for confirmation. Where it does not
    /// start or confirm, the previous configuration is restored and started, and the update fails.
    /// </summary>
    public static async Task Switch(Func<Task> stop, Func<Task> reconfigure, Func<Task> start, Func<Task<bool>> confirm, Func<Task> rollback)
    {
        await stop();
        Exception? failure = null;
        try
        {
            await reconfigure();
            await start();
            if (await confirm()) return;
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        await stop();
        await rollback();
        await start();
        throw new InvalidOperationException("The VPN service update did not start. The previous version was restored.", failure);
    }
}
