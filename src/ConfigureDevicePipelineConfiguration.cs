/*
 * Callback type that receives a DevicePipelineConfiguration for callers to adjust.
 */
using Nokia.CareSuite.Connectivity;

namespace Nokia.CareSuite.ServiceToolFramework {
	public delegate void ConfigureDevicePipelineConfigurationDelegate(DevicePipelineConfiguration devicePipelineConfiguration);
}
