/*
 * Calls NotificationChannelResolver.Resolve directly with in-memory inputs and checks the
 * ChannelDecision it returns: its Source label, the channels it will send to, and those held back
 * by the global switch. Every test shares one enabled-channel set with email and teams and one
 * default SeverityRoutingSettings. Each case changes only the rule string, the severity, or an
 * overriding set or routing object. Null and blank rule strings take different branches in the
 * resolver, which is why both are covered.
 */
using System.Collections.Generic;
using SqlServerHealthMonitor.Models;
using SqlServerHealthMonitor.Services;
using Xunit;

namespace SqlServerHealthMonitor.Tests;

/// <summary>
/// Pure decision logic between "what alert_rules says" and "what actually gets
/// sent". No Quartz, no DB, no SMTP — just the resolver.
/// </summary>
public class ChannelDecisionTests
{
    /// <summary>
    /// Case-insensitive so that the resolver's Contains check on this set does not depend on how
    /// the channel names are cased.
    /// </summary>
    private static readonly HashSet<string> GlobalEmailAndTeams =
        new(StringComparer.OrdinalIgnoreCase) { NotificationChannels.Email, NotificationChannels.Teams };

    /// <summary>
    /// Unmodified routing. The tests below expect Critical to route to both teams and email, and
    /// Warning to email only.
    /// </summary>
    private static readonly SeverityRoutingSettings Defaults = new();

    [Fact]
    public void Rule_without_channels_falls_back_to_severity_routing()
    {
        // A null rule string is the only input that reaches the severity-routing branch.
        var decision = NotificationChannelResolver.Resolve(
            null, AlertSeverity.Critical, Defaults, GlobalEmailAndTeams);

        Assert.Equal("severity-default", decision.Source);
        Assert.Contains(NotificationChannels.Teams, decision.Channels);
        Assert.Contains(NotificationChannels.Email, decision.Channels);
        Assert.True(decision.WillNotify);
    }

    [Fact]
    public void Rule_with_blank_channels_means_off()
    {
        // Whitespace is not null, so this goes through rule parsing rather than routing. With no
        // known channel left, Source becomes rule-none.
        var decision = NotificationChannelResolver.Resolve(
            "   ", AlertSeverity.Warning, Defaults, GlobalEmailAndTeams);

        Assert.Equal("rule-none", decision.Source);
        Assert.False(decision.WillNotify);
    }

    [Fact]
    public void Rule_channels_win_over_severity_routing()
    {
        var decision = NotificationChannelResolver.Resolve(
            NotificationChannels.Webhook, AlertSeverity.Critical, Defaults, GlobalEmailAndTeams);

        Assert.Equal("rule", decision.Source);
        Assert.Contains(NotificationChannels.Webhook, decision.Channels);
        Assert.DoesNotContain(NotificationChannels.Email, decision.Channels);
        Assert.DoesNotContain(NotificationChannels.Teams, decision.Channels);
    }

    [Fact]
    public void Disabled_rule_blocks_everything()
    {
        // "off" is not a channel name, so intersecting with NotificationChannels.All leaves
        // nothing and the rule silences the alert.
        var decision = NotificationChannelResolver.Resolve(
            "off", AlertSeverity.Critical, Defaults, GlobalEmailAndTeams);

        Assert.Equal("rule-none", decision.Source);
        Assert.False(decision.WillNotify);
        Assert.Empty(decision.Channels);
    }

    [Fact]
    public void Empty_rule_string_also_means_off()
    {
        var decision = NotificationChannelResolver.Resolve(
            "", AlertSeverity.Critical, Defaults, GlobalEmailAndTeams);

        Assert.Equal("rule-none", decision.Source);
        Assert.False(decision.WillNotify);
    }

    [Fact]
    public void Rule_on_a_globally_disabled_channel_is_suppressed_and_reported()
    {
        // Only email is enabled globally; the rule asks for teams + email.
        var globallyEmailOnly = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { NotificationChannels.Email };

        // Teams is requested but absent from the enabled set, so the test expects it in
        // SuppressedByGlobalSwitch. Source stays rule because it is fixed from the parsed request
        // before the switch is applied.
        var decision = NotificationChannelResolver.Resolve(
            NotificationChannels.Teams + ";" + NotificationChannels.Email,
            AlertSeverity.Critical, Defaults, globallyEmailOnly);

        Assert.Equal("rule", decision.Source);                       // what the rule asked for is unchanged
        Assert.Equal(new HashSet<string>(new[] { NotificationChannels.Email }), decision.Channels);
        Assert.Equal(
            new HashSet<string>(new[] { NotificationChannels.Teams }),
            decision.SuppressedByGlobalSwitch);
    }

    [Fact]
    public void Channel_names_are_case_insensitive_and_whitespace_tolerant()
    {
        // Commas, upper case and padding must all normalise to the same two known names, with no
        // duplicates.
        var decision = NotificationChannelResolver.Resolve(
            "  EMAIL ,  TEAMS ", AlertSeverity.Critical, Defaults, GlobalEmailAndTeams);

        Assert.Equal(2, decision.Channels.Count);
        Assert.Contains(NotificationChannels.Email, decision.Channels);
        Assert.Contains(NotificationChannels.Teams, decision.Channels);
    }

    [Fact]
    public void Unknown_channel_names_are_ignored_not_invented()
    {
        // The unknown name is dropped silently by the intersection. Email survives, so the alert
        // still notifies.
        var decision = NotificationChannelResolver.Resolve(
            "carrier-pigeon;email", AlertSeverity.Critical, Defaults, GlobalEmailAndTeams);

        Assert.Single(decision.Channels);
        Assert.Contains(NotificationChannels.Email, decision.Channels);
    }

    [Fact]
    public void Severity_default_respects_saved_routing_not_hardcoded_values()
    {
        // Saved routing sends Warning to Teams only — make sure that's what we
        // use, not the default "Warning goes to email".
        var saved = new SeverityRoutingSettings { Warning = new() { NotificationChannels.Teams } };
        // A routing object with only Warning overridden shows that FromRouting reads the object
        // passed in.
        var decision = NotificationChannelResolver.Resolve(
            null, AlertSeverity.Warning, saved, GlobalEmailAndTeams);

        Assert.DoesNotContain(NotificationChannels.Email, decision.Channels);
        Assert.Contains(NotificationChannels.Teams, decision.Channels);
    }

    [Fact]
    public void Explain_is_stable_and_readable_for_logs()
    {
        var decision = NotificationChannelResolver.Resolve(
            null, AlertSeverity.Warning, Defaults, GlobalEmailAndTeams);

        // Explain sorts channel names, so the text is deterministic despite the HashSet. Nothing
        // is suppressed here, so the suppression suffix is left out.
        Assert.Equal("source=severity-default, sending=[email]", decision.Explain());
    }
}
