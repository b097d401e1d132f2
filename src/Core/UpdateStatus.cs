/*
 * Update states: not installed, up to date, ready, failed.
 */
using System.Text.Json;
using Velopack;
using Velopack.Sources;

namespace Wheel.Core;

public enum UpdateStatus { NotInstalled, UpToDate, Ready, Failed }
