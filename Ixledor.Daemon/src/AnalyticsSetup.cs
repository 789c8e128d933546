/*
 * Holds one shared default analytics Reporter and one shared Random generator.
 */
using Ixledor.Analytics;
using System;

internal sealed class AnalyticsSetup
{
    private static Reporter reporter = Reporter.GetDefaultReporter();

    private static Random random = new Random();
}
