/*
 * Loads behavior rules from the JSON files in one directory, validates each, and keeps one rule
 * per id. LoadBundled builds a fixed folder under the application base directory and hands it to
 * LoadFromDirectory. That method reads files in ordinal file-name order, parses each with
 * BehaviorRuleLoader, checks it with TryValidateRule, and merges it into a dictionary keyed by
 * rule id. Invalid rules and files that fail with I/O, access or JSON errors are logged and
 * skipped, so one bad file never stops the others from loading. The result is ordered by rule id,
 * not by file.
 */
using AlvaTo.BehaviorAnalysis.Dsl;
using Serilog;
using System.Text.Json;

namespace AlvaTo.Service.Policy;

public static class BehaviorRuleFileCatalog
{
    private const string RulesDirectoryName = "rules";
    private const string PolicyDirectoryName = "policy";

    public static IReadOnlyList<BehaviorRule> LoadBundled(ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        // Resolves to <base>/policy/rules, so the rules are expected beside the deployed binaries.
        var directory = Path.Combine(AppContext.BaseDirectory, PolicyDirectoryName, RulesDirectoryName);
        return LoadFromDirectory(directory, logger);
    }

    public static IReadOnlyList<BehaviorRule> LoadFromDirectory(string directory, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentNullException.ThrowIfNull(logger);

        // A missing directory is not an error: the caller gets an empty list and a warning.
        if (!Directory.Exists(directory))
        {
            logger.Warning("BehaviorRuleFileCatalog directory not found: {Directory}", directory);
            return [];
        }

        // Ordinal keys make the returned array sorted by rule id, whatever the file order.
        var rulesById = new SortedDictionary<string, BehaviorRule>(StringComparer.Ordinal);
        // Sorting by file name makes duplicate resolution repeatable: when two files share an id
        // and version, the later name wins.
        foreach (var filePath in Directory.EnumerateFiles(directory, "*.json")
                     .OrderBy(Path.GetFileName, StringComparer.Ordinal))
        {
            try
            {
                var json = File.ReadAllText(filePath);
                var rule = BehaviorRuleLoader.FromJson(json);
                if (!TryValidateRule(rule, Path.GetFileName(filePath), logger))
                {
                    continue;
                }

                // Only a strictly higher stored version blocks the new rule. For example, a.json
                // id X v3 then b.json id X v2 keeps v3.
                if (rulesById.TryGetValue(rule.Id, out var existing) && existing.Version > rule.Version)
                {
                    logger.Warning(
                        "BehaviorRuleFileCatalog skipped older duplicate rule id={RuleId} version={Version} file={File}",
                        rule.Id,
                        rule.Version,
                        Path.GetFileName(filePath));
                    continue;
                }

                // This is reached when the new version is equal or higher, so a.json X v2 then
                // b.json X v2 ends with b.json's rule.
                if (rulesById.ContainsKey(rule.Id))
                {
                    logger.Warning(
                        "BehaviorRuleFileCatalog replaced duplicate rule id={RuleId} version={Version} file={File}",
                        rule.Id,
                        rule.Version,
                        Path.GetFileName(filePath));
                }

                rulesById[rule.Id] = rule;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                logger.Warning(
                    ex,
                    "BehaviorRuleFileCatalog skipped invalid rule file {File}",
                    Path.GetFileName(filePath));
            }
        }

        var rules = rulesById.Values.ToArray();
        logger.Information(
            "BehaviorRuleFileCatalog loaded {Count} bundled behavior rules from {Directory}",
            rules.Length,
            directory);
        return rules;
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only the first reason is
    /// logged. A rule must have at least one state-sequence element or signal. Patterns need a kind
    /// and a positive value and withinSec. Excludes need only a type.
    /// </summary>
    private static bool TryValidateRule(BehaviorRule rule, string fileName, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(rule.Id)) return SkipInvalidRule(fileName, "missing id", logger);
        if (rule.Version <= 0) return SkipInvalidRule(fileName, "version must be positive", logger);
        if (rule.Applies is null) return SkipInvalidRule(fileName, "missing applies", logger);
        if (rule.Applies.Platforms is null || rule.Applies.Personas is null)
        {
            return SkipInvalidRule(fileName, "missing applies collections", logger);
        }

        if (rule.WindowSec <= 0) return SkipInvalidRule(fileName, "windowSec must be positive", logger);
        if (rule.StateSequence is null || rule.Signals is null || rule.Patterns is null || rule.Excludes is null)
        {
            return SkipInvalidRule(fileName, "missing rule collections", logger);
        }

        if (rule.StateSequence.Count == 0 && rule.Signals.Count == 0)
        {
            return SkipInvalidRule(fileName, "missing observable predicates", logger);
        }

        if (rule.Response is null || string.IsNullOrWhiteSpace(rule.Response.Kind))
        {
            return SkipInvalidRule(fileName, "missing response", logger);
        }

        foreach (var predicate in rule.Signals)
        {
            if (predicate is null || string.IsNullOrWhiteSpace(predicate.Type) || string.IsNullOrWhiteSpace(predicate.Op))
            {
                return SkipInvalidRule(fileName, "invalid signal predicate", logger);
            }
        }

        foreach (var pattern in rule.Patterns)
        {
            if (pattern is null ||
                string.IsNullOrWhiteSpace(pattern.Kind) ||
                pattern.Value <= 0 ||
                pattern.WithinSec <= 0)
            {
                return SkipInvalidRule(fileName, "invalid pattern", logger);
            }
        }

        foreach (var predicate in rule.Excludes)
        {
            if (predicate is null || string.IsNullOrWhiteSpace(predicate.Type))
            {
                return SkipInvalidRule(fileName, "invalid exclude predicate", logger);
            }
        }

        foreach (var element in rule.StateSequence)
        {
            if (element is null || (element.SingleState is null && element.AnyOf is null))
            {
                return SkipInvalidRule(fileName, "invalid state sequence", logger);
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false so that validation checks can log and reject in a single return statement.
    /// </summary>
    private static bool SkipInvalidRule(string fileName, string reason, ILogger logger)
    {
        logger.Warning("BehaviorRuleFileCatalog skipped invalid rule file {File}: {Reason}", fileName, reason);
        return false;
    }
}
