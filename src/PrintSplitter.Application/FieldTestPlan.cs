/*
 * Two field-test ports: one produces the authorized binding for a device, and the other reads the
 * stage assigned to that device under such a binding.
 */

namespace PrintSplitter.Application;

public interface IFieldTestPlanSource
{
    Task<FieldTestAssignedStage> ReadAsync(IDeviceIdentity identity, FieldTestOutboxBinding binding, CancellationToken ct = default);
}

public interface IFieldTestUploadAuthorization
{
    Task<FieldTestOutboxBinding> ReadAuthorizedBindingAsync(IDeviceIdentity identity, CancellationToken ct);
}
