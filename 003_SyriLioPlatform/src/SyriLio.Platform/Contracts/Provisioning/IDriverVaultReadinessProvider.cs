/*
 * Single-method contract that returns a DriverVaultReadiness value synchronously.
 */
namespace SyriLio.Platform.Contracts.Provisioning;

public interface IDriverVaultReadinessProvider
{
    DriverVaultReadiness GetReadiness();
}
