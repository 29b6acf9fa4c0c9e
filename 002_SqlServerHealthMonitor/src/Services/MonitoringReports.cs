/*
 * Declares enums shared by monitoring code: license evaluation outcomes, PagerDuty severities,
 * login anomaly levels and index maintenance actions.
 */
namespace SqlServerHealthMonitor.Services;

/// <summary>Outcome of evaluating the license.</summary>
public enum LicenseState { Missing, Invalid, Tampered, Expired, Valid }

public enum PagerDutySeverity { Critical, Error, Warning, Info }

public enum LoginAnomalyLevel { None, Notable, High }

public enum IndexAction { None, Rebuild, Reorganize, UpdateStatistics, Drop, Create }
