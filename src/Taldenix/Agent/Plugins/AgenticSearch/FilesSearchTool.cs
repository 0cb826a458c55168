/*
 * Turns a files_search call into a SearchRequest. The JSON input goes through NUL, batch-size and
 * search-option checks in that order, and the first failure is returned through services.Refuse.
 * Then the roots are resolved, and FileSearch runs the request under the files_search tool name.
 */
using System.Globalization;
using System.Text.Json;
using Taldenix.Agent.Host.AgenticTools.Common;
using Taldenix.Agent.Sdk;

namespace Taldenix.Agent.Plugins.AgenticSearch;

internal sealed class FilesSearchTool(FilesServices services) : IAgentToolHandler
{
	private static readonly SearchFields Fields = new("roots", "query", "globs");
	public async ValueTask<AgentToolResult> ExecuteAsync(
		JsonElement input,
		AgentToolExecutionContext context,
		CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(context);
		// Refusals are labelled with the query text, or with "request" when no query was given.
		string operation = ToolFields.OptionalText(input, "query") ?? "request";
		ToolDiagnostic? diagnostic = ToolInputRules.RejectNul(input);
		if (diagnostic is not null)
		{
			return services.Refuse(context, operation, diagnostic);
		}

		diagnostic = BatchLimits.CheckSize(input);
		if (diagnostic is not null)
		{
			return services.Refuse(context, operation, diagnostic);
		}

		diagnostic = SearchInputs.Read(input, out SearchOptions options);
		if (diagnostic is not null)
		{
			return services.Refuse(context, operation, diagnostic);
		}

		bool excluded = ToolFields.Flag(input, "includeExcluded", false);
		PageRequest page = PageRequest.Read(input);
		List<(string Input, string Path)> roots = [];
		// Given roots keep their order and are labelled by index, so the second is "roots[1]" and
		// a diagnostic can point at one entry. The invariant culture fixes how the index is
		// formatted.
		if (input.TryGetProperty("roots", out _))
		{
			roots.AddRange(
				ToolFields.Texts(input, "roots")
					.Select(
						(root, index) =>
							(root, string.Create(
								CultureInfo.InvariantCulture,
								$"roots[{index}]"))));
		}
		else
		{
			// Without roots, the conversation's working directory becomes the only root, labelled
			// "roots". If there is no working directory, the call is refused.
			string? current = (await context.Files.GetSnapshotAsync(
					cancellationToken)
				.ConfigureAwait(false)).WorkingDirectory;
			if (current is not null)
			{
				roots.Add((current, "roots"));
			}
			else
			{
				return services.Refuse(
					context,
					operation,
					ToolErrors.InvalidInput(
						"roots",
						"is required, because this conversation has no working directory"));
			}
		}

		SearchRequest request = new(
			roots,
			options.Query,
			options.Regex,
			options.Globs,
			options.IgnoreCase,
			options.ContextLines,
			options.Mode,
			excluded,
			Fields);
		return await new FileSearch(services).RunAsync(
				"files_search",
				input,
				request,
				page,
				context,
				cancellationToken)
			.ConfigureAwait(false);
	}
}
