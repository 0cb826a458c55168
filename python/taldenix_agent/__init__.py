"""The Python SDK of Taldenix extensions (standard library only).

An extension's entry type subclasses AgentExtension; the host runs it with
`python -m taldenix_agent <extension folder> <source folder> <entry type>`, and __main__ speaks the
extension protocol for it, as the C# SDK's ExtensionRuntime does for a C# extension. Names follow the
C# SDK's in Python's spelling; results are dataclasses sent as the camelCase JSON the host reads.
"""
import dataclasses
from dataclasses import dataclass, field
from typing import Any, Optional

__version__ = "1.0.0"
# ExtensionApiVersion.Current of the host this SDK was written against: the host accepts the same
# major and no newer minor.
API_VERSION = "1.0"


class RpcError(Exception):
    """A JSON-RPC error: one the application answered, or one this SDK answers with."""

    def __init__(self, code, message):
        super().__init__(message)
        self.code = code


@dataclass
class ExtensionIdentity:
    id: str
    version: str


@dataclass
class ContributionKey:
    plugin_id: str
    local_id: str


@dataclass
class CommandInvocation:
    target: ContributionKey
    project_id: Optional[str]
    session_id: Optional[str]
    arguments: Any


@dataclass
class CommandResult:
    succeeded: bool
    message: Optional[str] = None
    data: Any = None


@dataclass
class ToolTextContent:
    text: str
    type: str = field(default="text", init=False)


@dataclass
class AgentToolResult:
    content: list
    failed: bool = False
    structured_content: Any = None
    details: Any = None
    ends_turn: bool = False

    @staticmethod
    def ok(text):
        return AgentToolResult([ToolTextContent(text)])

    @staticmethod
    def error(text):
        return AgentToolResult([ToolTextContent(text)], failed=True)


@dataclass
class AgentToolExecutionContext:
    owner: Any
    run_id: str
    invocation_id: str
    project_id: str
    originating_session_id: Optional[str]
    policy: Any


@dataclass
class ComposerScope:
    project_id: str
    session_id: str


@dataclass
class ComposerArgument:
    name: str
    description: str
    required: bool


@dataclass
class ComposerEntry:
    id: str
    words: list
    description: str
    arguments: list = field(default_factory=list)
    text_argument: Optional[ComposerArgument] = None


@dataclass
class ComposerCatalog:
    revision: str
    entries: list


@dataclass
class ComposerCompletionRequest:
    scope: ComposerScope
    catalog_revision: str
    entry_id: str
    argument_name: str
    value: str
    arguments: dict


@dataclass
class ComposerCompletion:
    values: list
    has_more: bool = False


@dataclass
class ComposerInvocation:
    scope: ComposerScope
    catalog_revision: str
    entry_id: str
    arguments: dict
    draft_revision: int


@dataclass
class PreparedPrompt:
    text: str
    attachments: list = field(default_factory=list)
    provenance: Any = None


@dataclass
class ComposerInvocationResult:
    prompt: Optional[PreparedPrompt]
    message: Optional[str] = None


def to_wire(value):
    """A dataclass as the host's JSON: fields in camelCase, nested values likewise; dict keys kept."""
    if dataclasses.is_dataclass(value) and not isinstance(value, type):
        return {_camel(item.name): to_wire(getattr(value, item.name)) for item in dataclasses.fields(value)}
    if isinstance(value, (list, tuple)):
        return [to_wire(item) for item in value]
    if isinstance(value, dict):
        return {key: to_wire(item) for key, item in value.items()}
    return value


def _camel(name):
    head, *rest = name.split("_")
    return head + "".join(word.capitalize() for word in rest)


class PluginRegistration:
    """One registration; dispose() takes the handler out and releases the host's handle."""

    def __init__(self, connection, handle_id, removed):
        self._connection, self._handle_id, self._removed = connection, handle_id, removed
        self._disposed = False

    def dispose(self):
        if self._disposed:
            return
        self._disposed = True
        self._removed()
        try:
            self._connection.invoke("handles/dispose", {"handleId": self._handle_id})
        except ConnectionError:
            pass
        except RpcError as error:
            if error.code != -32004:
                raise


def _register(connection, table, method, request, handler_id, handler):
    # The handler goes in before the host call, so a call arriving as soon as the handle exists
    # finds it; a failure takes it out again.
    if not handler_id or handler is None:
        raise ValueError("A registration needs an id and a handler.")
    if handler_id in table:
        raise ValueError("A declaration binds once per generation.")
    table[handler_id] = handler
    try:
        reference = connection.invoke(method, request)
    except BaseException:
        table.pop(handler_id, None)
        raise
    return PluginRegistration(connection, reference["handleId"], lambda: table.pop(handler_id, None))


class PluginCommands:
    """Commands: a handler has execute(CommandInvocation) -> CommandResult."""

    def __init__(self, connection, handlers):
        self._connection, self._handlers = connection, handlers

    def register(self, command_id, handler):
        return _register(self._connection, self._handlers.commands, "commands/register",
                         {"commandId": command_id}, command_id, handler)


class PluginToolRegistry:
    """Agent tools declared in the manifest: a handler has execute(input, AgentToolExecutionContext) -> AgentToolResult."""

    def __init__(self, connection, handlers):
        self._connection, self._handlers = connection, handlers

    def register(self, tool_id, handler):
        return _register(self._connection, self._handlers.tools, "tools/register",
                         {"toolId": tool_id}, tool_id, handler)


class PluginComposer:
    """Composer namespaces declared in the manifest: a source has get_catalog(ComposerScope),
    complete(ComposerCompletionRequest) and invoke(ComposerInvocation)."""

    def __init__(self, connection, handlers):
        self._connection, self._handlers = connection, handlers

    def register_source(self, namespace_id, source):
        return _register(self._connection, self._handlers.composer_sources, "composer/registerSource",
                         {"namespaceId": namespace_id}, namespace_id, source)


class ExtensionContext:
    """What the host offers one extension process, bound from the answer to initialize."""

    def __init__(self, handshake, connection, handlers):
        identity = handshake["extension"]
        self.extension = ExtensionIdentity(identity["id"], identity["version"])
        self.commands = PluginCommands(connection, handlers)
        self.tools = PluginToolRegistry(connection, handlers)
        self.composer = PluginComposer(connection, handlers)


class AgentExtension:
    """The root of a Python extension: the manifest's entry type subclasses it."""

    _context = None

    @property
    def context(self):
        if self._context is None:
            raise RuntimeError("The SDK has not bound this extension's context.")
        return self._context

    def _bind(self, context):
        if self._context is not None:
            raise RuntimeError("An extension instance can only be bound once.")
        self._context = context

    def on_load(self):
        """Registers the contributions of this extension; raising fails the load with the reason."""

    def on_shutdown(self):
        """Cleans up before the extension process exits."""
