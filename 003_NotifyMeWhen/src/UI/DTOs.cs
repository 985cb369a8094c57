namespace NotifyMeWhen.UI;

// Shapes the UI serializes: requests and bodies the service's HTTP API returns.

/// <summary>The service's answer to a send_delivery_test request.</summary>
public record DeliveryTestAnswer(string Message);

/// <summary>
/// The envelope the service's general API returns, mirrored here rather than referencing the
/// service project.
/// </summary>
/// <param name="Ok">False when Error says what went wrong.</param>
/// <param name="Value">The endpoint's body; null on failure or for an endpoint with none.</param>
/// <param name="Error">What went wrong; empty on success.</param>
public record ApiResult<T>(bool Ok, T? Value, string Error);

/// <summary>
/// The service's effective configuration: its API port, its program data path, and the path
/// formats for its logs and configuration files.
/// </summary>
public record ServiceConfig(
	int ServiceAPIPort,
	string ProgramDataPath,
	string LogPathFormat,
	string ConfigsPathFormat);

/// <summary>
/// What the service's POST /service/update_settings answers on success: a message, the port
/// before and after the edit, and when the restart begins.
/// </summary>
/// <param name="Message">Confirmation.</param>
/// <param name="CurrentPort">The port the service was listening on before the update.</param>
/// <param name="NewPort">The port the service now listens on.</param>
/// <param name="RestartDelay">When the deferred restart begins.</param>
public record PortUpdateResponse(string Message, int CurrentPort, int NewPort, string RestartDelay);
