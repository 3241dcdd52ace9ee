namespace Dalsavik.Api.Services.Export;

/// <summary>Target OS of an exported runtime package; the lower-cased name appears in file names.</summary>
public enum ExportTargetOs { Windows, Linux, MacOs }

/// <summary>CPU architecture of the exported runtime (only macOS distinguishes arm64).</summary>
public enum ExportCpuArchitecture { X64, Arm64 }

/// <summary>Where an exported runtime reports: this Api (on-prem) or Dalsavik Cloud.</summary>
public enum ExportMonitoringTarget { OnPrem, Cloud }

/// <summary>
/// Who may claim an exported package. The controllers' Bound and LocalCloud both mean a package
/// bound to the catalog cloud, i.e. CatalogClaimable.
/// </summary>
public enum ExportBindingMode { UserOwned, CatalogClaimable, Bound = CatalogClaimable, LocalCloud = CatalogClaimable }
