/*
 * Lists, polls, creates and deletes environmental sensors by their int ids.
 */
namespace ZaltaTro.Core.Infra;

public interface IEnvSensorClient
{
    Task<IReadOnlyList<EnvSensor>> GetSensorsAsync();
    Task<EnvSensorReading> PollAsync(int id);
    Task<int> CreateAsync(EnvSensorCreate sensor);
    Task DeleteAsync(int id);
}
