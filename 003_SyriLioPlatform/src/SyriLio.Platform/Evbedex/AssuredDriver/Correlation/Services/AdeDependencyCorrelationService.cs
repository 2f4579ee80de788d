/*
 * Builds a Plug-and-Play topology graph for a driver plan by walking each qualifying device's
 * parent chain through the Windows Configuration Manager and reading each device's driver details
 * from the registry. CorrelateAsync runs Correlate on the thread pool. For each dependency,
 * Correlate adds a target node and then climbs its ancestors, classifying each one, deciding
 * whether it is a platform node and whether it can be exported, and linking child to parent with
 * an edge. DeviceRegistration supplies registry data for an instance ID, and ConfigurationManager
 * supplies devnode handles and parent IDs. Nodes are deduplicated at the end, while edges and
 * warnings are returned as collected.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Contracts;
using SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Models;
using SyriLio.Platform.Evbedex.DriverDependencyIntelligence.Models;

namespace SyriLio.Platform.Evbedex.AssuredDriver.Correlation.Services;

public sealed class AdeDependencyCorrelationService : IAdeDependencyCorrelationService {
	/// <summary>
	/// Caps the ancestor walk at twelve parent nodes per target, so the loop ends even if parents
	/// keep resolving.
	/// </summary>
	private const int MaxDepth = 12;

	/// <summary>
	/// The token is also passed to Task.Run, so a token that is already cancelled yields a
	/// cancelled task without running the walk.
	/// </summary>
	public Task<AdeDependencyGraph> CorrelateAsync(DriverDependencyPlan plan,CancellationToken cancellationToken = default)
		=> Task.Run(() => Correlate(plan,cancellationToken),cancellationToken);

	private static AdeDependencyGraph Correlate(DriverDependencyPlan plan,CancellationToken cancellationToken) {
		List<AdeDependencyNode> nodes = [];
		List<AdeDependencyEdge> edges = [];
		List<string> warnings = [];
		IReadOnlyList<AdeDependencyNode> uniqueNodes;

		// Only dependencies that are Critical, of kind Ethernet, WiFi or Storage, and
		// search-eligible are correlated. Any other dependency adds no node and no warning.
		foreach(DriverDependency target in plan.Dependencies
			.Where(item => item.Priority == DriverDependencyPriority.Critical)
			.Where(item => item.Kind is DriverDependencyKind.Ethernet or DriverDependencyKind.WiFi or DriverDependencyKind.Storage)
			.Where(item => item.SearchEligible)) {
			cancellationToken.ThrowIfCancellationRequested();
			// Uses the device identity first and falls back to the first hardware ID. The chosen
			// value is trimmed.
			string instanceId = FirstMeaningful(target.DeviceIdentity,target.HardwareIds.FirstOrDefault());
			if(string.IsNullOrWhiteSpace(instanceId)) {
				warnings.Add(target.DeviceName + ": no Plug-and-Play instance ID was available for topology correlation.");
				continue;
			}

			// The target node is added before the devnode lookup, so a target whose parent chain
			// cannot be walked still appears in the graph alongside its warning.
			DeviceRegistration targetRegistration = DeviceRegistration.Read(instanceId);
			AdeDependencyNode targetNode = CreateTargetNode(target,targetRegistration);
			nodes.Add(targetNode);

			if(!OperatingSystem.IsWindows() || !ConfigurationManager.TryLocate(instanceId,out uint currentNode)) {
				warnings.Add(target.DeviceName + ": Windows did not expose a traversable Plug-and-Play parent chain.");
				continue;
			}

			// These three values carry the child side of each step, so every edge runs from the
			// previous node to the newly found parent.
			Guid previousNodeId = targetNode.NodeId;
			string previousInstanceId = instanceId;
			bool foundExportableNode = false;

			// Depth 1 is recorded as Parent and depths 2 to 12 as Ancestor. The walk stops early
			// when there is no parent or its ID cannot be read.
			for(int depth = 1; depth <= MaxDepth; depth++) {
				cancellationToken.ThrowIfCancellationRequested();
				if(!ConfigurationManager.TryGetParent(currentNode,out uint parentNode) || !ConfigurationManager.TryGetDeviceId(parentNode,out string parentInstanceId))
					break;

				DeviceRegistration parentRegistration = DeviceRegistration.Read(parentInstanceId);
				DriverDependencyKind parentKind = ClassifyKind(parentRegistration);
				bool platformNode = IsPlatformNode(parentRegistration,parentKind);
				// Export needs both a platform node and an oem*.inf. For example, a root port on
				// oem12.inf becomes Critical and exportable, while the same port on an INF without
				// the oem prefix stays Optional and is only recorded.
				bool exportEligible = platformNode && IsThirdPartyInf(parentRegistration.InfName);
				// Recovery criticality follows the platform test alone, whatever INF the device
				// uses.
				bool criticalForRecovery = platformNode;
				DriverDependencyPriority priority = exportEligible ? DriverDependencyPriority.Critical : DriverDependencyPriority.Optional;
				AdeDependencyRelationship relationship = depth == 1 ? AdeDependencyRelationship.Parent : AdeDependencyRelationship.Ancestor;
				List<string> evidence = [
					"PnP child: " + previousInstanceId,
					"PnP parent: " + parentInstanceId,
					$"Topology depth: {depth}"];
				if(!string.IsNullOrWhiteSpace(parentRegistration.InfName)) evidence.Add("Installed INF: " + parentRegistration.InfName);
				if(!string.IsNullOrWhiteSpace(parentRegistration.DriverProvider)) evidence.Add("Provider: " + parentRegistration.DriverProvider);

				AdeDependencyNode parentAdeNode = new(
					Guid.NewGuid(),
					target.DependencyId,
					parentInstanceId,
					previousInstanceId,
					parentRegistration.DeviceName,
					parentRegistration.Manufacturer,
					parentRegistration.DeviceClass,
					parentRegistration.ClassGuid,
					parentRegistration.InfName,
					parentRegistration.DriverVersion,
					parentRegistration.DriverProvider,
					parentRegistration.MatchingHardwareId,
					parentKind,
					priority,
					relationship,
					depth,
					exportEligible,
					criticalForRecovery,
					BuildReason(parentRegistration,relationship,exportEligible),
					evidence);
				nodes.Add(parentAdeNode);
				edges.Add(new AdeDependencyEdge(previousNodeId,parentAdeNode.NodeId,relationship,$"Windows Configuration Manager verified {previousInstanceId} -> {parentInstanceId}."));
				// A single exportable ancestor anywhere in the chain is enough to suppress the
				// warning below.
				foundExportableNode |= exportEligible;
				previousNodeId = parentAdeNode.NodeId;
				previousInstanceId = parentInstanceId;
				// Advancing the handle makes the next iteration ask for the parent of this parent.
				currentNode = parentNode;
			}

			if(!foundExportableNode)
				warnings.Add(target.DeviceName + ": topology was inspected, but no exportable third-party chipset/platform INF was proven. ADE will protect the network package without inventing a chipset package.");
		}

		// Nodes are merged when they share a source dependency, a normalized instance ID and an
		// INF name, compared case-insensitively. The shallowest node in each group is kept. Nodes
		// under different targets never merge, because their SourceDependencyId differs.
		uniqueNodes = nodes
			.GroupBy(node => $"{node.SourceDependencyId:N}|{Normalize(node.InstanceId)}|{node.InfName}",StringComparer.OrdinalIgnoreCase)
			.Select(group => group.OrderBy(node => node.Depth).First())
			.ToArray();
		return new AdeDependencyGraph(Guid.NewGuid(),plan.PlanId,DateTime.UtcNow,uniqueNodes,edges,warnings);
	}

	/// <summary>
	/// The target always sits at depth 0 with an empty parent ID, Critical priority and
	/// recovery-critical status. It is exportable only when it is search-eligible and its installed
	/// INF is an oem*.inf. Plan values are preferred, and registry values fill the gaps.
	/// </summary>
	private static AdeDependencyNode CreateTargetNode(DriverDependency target,DeviceRegistration registration) => new(
		Guid.NewGuid(),
		target.DependencyId,
		FirstMeaningful(target.DeviceIdentity,registration.InstanceId),
		string.Empty,
		target.DeviceName,
		FirstMeaningful(target.Manufacturer,registration.Manufacturer),
		registration.DeviceClass,
		registration.ClassGuid,
		target.InstalledInf,
		target.InstalledVersion,
		target.InstalledProvider,
		target.HardwareIds.FirstOrDefault() ?? registration.MatchingHardwareId,
		target.Kind,
		DriverDependencyPriority.Critical,
		AdeDependencyRelationship.Target,
		0,
		target.SearchEligible && IsThirdPartyInf(target.InstalledInf),
		true,
		"DDI authorized this network device as a critical recovery target.",
		target.Evidence);

	/// <summary>
	/// The checks run in order and the first match wins, so text that contains both "PCI bridge"
	/// and "USB Controller" is classified as Chipset. Tokens match as case-insensitive substrings
	/// across the name, class, provider and manufacturer.
	/// </summary>
	private static DriverDependencyKind ClassifyKind(DeviceRegistration registration) {
		string searchable = $"{registration.DeviceName} {registration.DeviceClass} {registration.DriverProvider} {registration.Manufacturer}";
		if(ContainsAny(searchable,"SMBus","PCI Express Root","PCI Root","Root Port","Chipset","Host Bridge","PCI bridge"))
			return DriverDependencyKind.Chipset;
		if(ContainsAny(searchable,"USB Host","USB xHCI","USB Controller"))
			return DriverDependencyKind.Usb;
		if(ContainsAny(searchable,"Management Engine","MEI"))
			return DriverDependencyKind.ManagementEngine;
		if(ContainsAny(searchable,"Platform Security Processor","PSP"))
			return DriverDependencyKind.PlatformSecurityProcessor;
		return DriverDependencyKind.Other;
	}

	/// <summary>
	/// A node counts as a platform node by its kind or by keywords in its name and class. Unlike
	/// ClassifyKind, this keyword check ignores provider and manufacturer.
	/// </summary>
	private static bool IsPlatformNode(DeviceRegistration registration,DriverDependencyKind kind) {
		if(kind is DriverDependencyKind.Chipset or DriverDependencyKind.ManagementEngine or DriverDependencyKind.PlatformSecurityProcessor or DriverDependencyKind.Usb)
			return true;
		return ContainsAny(registration.DeviceName + " " + registration.DeviceClass,
			"System Device","PCI Bus","ACPI","Root Complex","Root Port","Host Bridge");
	}

	private static string BuildReason(DeviceRegistration registration,AdeDependencyRelationship relationship,bool exportEligible) {
		// Only depth 1 is called a direct parent; every deeper node is called an ancestor.
		string placement = relationship == AdeDependencyRelationship.Parent ? "direct parent" : "ancestor";
		if(!exportEligible)
			return "Windows proved this platform device is a " + placement + " of the critical network adapter; no exportable third-party INF was proven, so ADE records the relationship without claiming a package dependency.";
		return "Windows proved this platform device is a " + placement + " of the critical network adapter, and its installed third-party INF can be protected.";
	}

	/// <summary>
	/// True only for names such as "oem42.inf": the value must start with "oem" and end with
	/// ".inf", ignoring case.
	/// </summary>
	private static bool IsThirdPartyInf(string infName) => !string.IsNullOrWhiteSpace(infName)
		&& infName.StartsWith("oem",StringComparison.OrdinalIgnoreCase)
		&& infName.EndsWith(".inf",StringComparison.OrdinalIgnoreCase);

	private static bool ContainsAny(string value,params string[] tokens) => tokens.Any(token => value.Contains(token,StringComparison.OrdinalIgnoreCase));
	/// <summary>
	/// Returns the first non-blank value, trimmed. If every value is null or blank, it returns an
	/// empty string.
	/// </summary>
	private static string FirstMeaningful(params string[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
	/// <summary>
	/// Keeps only letters and digits, in upper case, so "pci\ven_8086&amp;dev_1234" becomes
	/// "PCIVEN8086DEV1234".
	/// </summary>
	private static string Normalize(string value) => new((value??string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

	private sealed record DeviceRegistration(
		string InstanceId,
		string DeviceName,
		string Manufacturer,
		string DeviceClass,
		string ClassGuid,
		string InfName,
		string DriverVersion,
		string DriverProvider,
		string MatchingHardwareId) {
		/// <summary>
		/// Reads the device's Enum key first and, if it names a Driver, reads that Class key as
		/// well. On non-Windows systems or on any exception, the result is a registration whose
		/// name is the instance ID and whose other fields are empty.
		/// </summary>
		public static DeviceRegistration Read(string instanceId) {
			if(!OperatingSystem.IsWindows()) return Empty(instanceId);
			try {
				using RegistryKey? device = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instanceId);
				string name = RegistryText(device,"FriendlyName","DeviceDesc");
				string manufacturer = RegistryText(device,"Mfg");
				string deviceClass = RegistryText(device,"Class");
				string classGuid = RegistryText(device,"ClassGUID");
				string hardwareId = RegistryText(device,"MatchingDeviceId");
				string driver = RegistryText(device,"Driver");
				string infName = string.Empty,driverVersion = string.Empty,provider = string.Empty;
				if(!string.IsNullOrWhiteSpace(driver)) {
					using RegistryKey? driverKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\" + driver);
					infName = RegistryText(driverKey,"InfPath");
					driverVersion = RegistryText(driverKey,"DriverVersion");
					provider = RegistryText(driverKey,"ProviderName");
					// The name falls back in order through FriendlyName, DeviceDesc, DriverDesc
					// and finally the instance ID.
					name = FirstMeaningful(name,RegistryText(driverKey,"DriverDesc"),instanceId);
				}
				return new DeviceRegistration(instanceId,FirstMeaningful(name,instanceId),manufacturer,deviceClass,classGuid,infName,driverVersion,provider,hardwareId);
			}
			catch { return Empty(instanceId); }
		}

		private static DeviceRegistration Empty(string instanceId) => new(instanceId,instanceId,"","","","","","","");

		private static string RegistryText(RegistryKey? key,params string[] names) {
			if(key is null) return string.Empty;
			foreach(string name in names) {
				string value = Convert.ToString(key.GetValue(name)) ?? string.Empty;
				if(!string.IsNullOrWhiteSpace(value)) {
					int separator = value.LastIndexOf(';');
					return separator >= 0 && separator < value.Length - 1 ? value[(separator + 1)..].Trim() : value.Trim();
				}
			}
			return string.Empty;
		}
	}

	private static class ConfigurationManager {
		/// <summary>
		/// Configuration Manager functions return CR_SUCCESS (0) on success. Any other code is
		/// treated as failure.
		/// </summary>
		private const int CrSuccess = 0;
		private const int DeviceIdBuffer = 4096;
		[DllImport("cfgmgr32.dll",EntryPoint="CM_Locate_DevNodeW",CharSet=CharSet.Unicode)] private static extern int CM_Locate_DevNodeW(out uint deviceInstance,string deviceId,uint flags);
		[DllImport("cfgmgr32.dll",EntryPoint="CM_Get_Parent")] private static extern int CM_Get_Parent(out uint parentDeviceInstance,uint deviceInstance,uint flags);
		[DllImport("cfgmgr32.dll",EntryPoint="CM_Get_Device_IDW",CharSet=CharSet.Unicode)] private static extern int CM_Get_Device_IDW(uint deviceInstance,char[] buffer,int bufferLength,uint flags);

		public static bool TryLocate(string instanceId,out uint devNode) {
			devNode = 0;
			// Flag 0 is the normal locate mode. The method returns false off Windows without
			// calling into cfgmgr32.
			return OperatingSystem.IsWindows() && CM_Locate_DevNodeW(out devNode,instanceId,0) == CrSuccess;
		}
		public static bool TryGetParent(uint devNode,out uint parentDevNode) {
			parentDevNode = 0;
			return CM_Get_Parent(out parentDevNode,devNode,0) == CrSuccess;
		}
		public static bool TryGetDeviceId(uint devNode,out string instanceId) {
			char[] buffer = new char[DeviceIdBuffer];
			if(CM_Get_Device_IDW(devNode,buffer,buffer.Length,0) != CrSuccess) {
				instanceId = string.Empty;
				return false;
			}
			// The ID is cut at the first null character, or the whole buffer is used if none is
			// found.
			int end = Array.IndexOf(buffer,'\0');
			instanceId = new string(buffer,0,end >= 0 ? end : buffer.Length);
			// A blank ID counts as failure, which ends the ancestor walk in Correlate.
			return !string.IsNullOrWhiteSpace(instanceId);
		}
	}
}
