"""python -m taldenix_agent <extension folder> <source folder> <entry type>

Runs one Python extension over the extension protocol (newline-delimited JSON-RPC 2.0 on stdin and
stdout), as the C# SDK's ExtensionRuntime.RunAsync does: the entry type is created, initialize is
sent, the context is bound from the answer, on_load runs, then initialized (or loadFailed with the
reason) is sent; ping, shutdown and exit are answered and the host's calls to registered commands,
tools and composer sources dispatched. Exit code 0 after exit, 1 on a failed load or a lost
connection, 2 on bad arguments.
"""
import importlib
import json
import os
import sys
import threading
import traceback

from . import (API_VERSION, AgentExtension, AgentToolExecutionContext, CommandInvocation, ComposerCompletionRequest,
               ComposerInvocation, ComposerScope, ContributionKey, ExtensionContext, RpcError, __version__, to_wire)

EXITED, FAILED, USAGE = 0, 1, 2
METHOD_NOT_FOUND = -32601


class Connection:
    """Both directions of the wire: requests to the host wait for their answer; each request from the
    host runs on a thread of its own, so a handler may call the host while pings are answered."""

    def __init__(self, receiving, sending, runtime):
        self._receiving, self._sending, self._runtime = receiving, sending, runtime
        self._lock = threading.Lock()
        self._pending = {}
        self._next = 0
        self._closed = False

    def start(self):
        threading.Thread(target=self._read, daemon=True).start()

    def invoke(self, method, params):
        waiter = [threading.Event(), None]
        with self._lock:
            if self._closed:
                raise ConnectionError("The connection to the application was lost.")
            self._next += 1
            request_id = self._next
            self._pending[request_id] = waiter
        self._send({"jsonrpc": "2.0", "id": request_id, "method": method, "params": params})
        waiter[0].wait()
        answer = waiter[1]
        if answer is None:
            raise ConnectionError("The connection to the application was lost.")
        if "error" in answer:
            raise RpcError(answer["error"].get("code"), answer["error"].get("message"))
        return answer.get("result")

    def notify(self, method, params=None):
        message = {"jsonrpc": "2.0", "method": method}
        if params is not None:
            message["params"] = params
        self._send(message)

    def _send(self, message):
        data = (json.dumps(message, separators=(",", ":")) + "\n").encode("utf-8")
        with self._lock:
            self._sending.write(data)
            self._sending.flush()

    def _read(self):
        # Plain reads of the descriptor: a daemon thread blocked in a buffered reader would hold its
        # lock while the interpreter shuts down.
        try:
            rest = b""
            while chunk := os.read(self._receiving, 65536):
                *lines, rest = (rest + chunk).split(b"\n")
                for line in lines:
                    if line.strip():
                        self._receive(json.loads(line))
        finally:
            # A closed stream ends every wait: pending requests fail and the runtime stops.
            with self._lock:
                self._closed = True
                for waiter in self._pending.values():
                    waiter[0].set()
            self._runtime.ended.set()

    def _receive(self, message):
        if "method" not in message:
            with self._lock:
                waiter = self._pending.pop(message.get("id"), None)
            if waiter is not None:
                waiter[1] = message
                waiter[0].set()
        elif "id" in message:
            threading.Thread(target=self._answer, args=(message,), daemon=True).start()
        else:
            self._runtime.notified(message["method"])

    def _answer(self, request):
        try:
            answer = {"result": to_wire(self._runtime.serve(request["method"], request.get("params")))}
        except RpcError as error:
            answer = {"error": {"code": error.code, "message": str(error)}}
        except Exception as error:
            traceback.print_exc()
            answer = {"error": {"code": -32000, "message": str(error)}}
        try:
            self._send({"jsonrpc": "2.0", "id": request["id"], **answer})
        except (OSError, ValueError):
            pass


class Runtime:
    """The extension's side of the host's calls: the lifecycle and the registered handlers."""

    def __init__(self):
        self.extension = None
        self.extension_id = ""
        self.commands, self.tools, self.composer_sources = {}, {}, {}
        self.exited = threading.Event()
        self.ended = threading.Event()

    def notified(self, method):
        if method == "exit":
            self.exited.set()
            self.ended.set()

    def serve(self, method, params):
        if method == "ping":
            return {}
        if method == "shutdown":
            if self.extension is not None:
                self.extension.on_shutdown()
            return {}
        if method == "commands/execute":
            handler = _get(self.commands, params["commandId"])
            return handler.execute(CommandInvocation(ContributionKey(self.extension_id, params["commandId"]),
                                                     params.get("projectId"), params.get("sessionId"),
                                                     params.get("arguments")))
        if method == "tools/execute":
            if params.get("sourceId") is not None:
                raise RpcError(METHOD_NOT_FOUND,
                               f"No published tool {params['toolId']} in {params['sourceId']}/{params.get('sourceKey')}.")
            wire = params["context"]
            return _get(self.tools, params["toolId"]).execute(params.get("input"), AgentToolExecutionContext(
                wire.get("owner"), wire.get("runId"), wire.get("invocationId"), wire.get("projectId"),
                wire.get("originatingSessionId"), wire.get("policy")))
        if method == "composerSource/catalog":
            return _get(self.composer_sources, params["namespaceId"]).get_catalog(_scope(params["scope"]))
        if method == "composerSource/complete":
            request = params["request"]
            return _get(self.composer_sources, params["namespaceId"]).complete(ComposerCompletionRequest(
                _scope(request["scope"]), request["catalogRevision"], request["entryId"], request["argumentName"],
                request["value"], request.get("arguments") or {}))
        if method == "composerSource/invoke":
            request = params["request"]
            return _get(self.composer_sources, params["namespaceId"]).invoke(ComposerInvocation(
                _scope(request["scope"]), request["catalogRevision"], request["entryId"],
                request.get("arguments") or {}, request["draftRevision"]))
        raise RpcError(METHOD_NOT_FOUND, f"No method by the name '{method}' is found.")


def _get(table, handler_id):
    # An unknown id is method-not-found for the host, as the C# SDK's HandlerTable answers.
    handler = table.get(handler_id)
    if handler is None:
        raise RpcError(METHOD_NOT_FOUND, f"No handler is registered for {handler_id}.")
    return handler


def _scope(wire):
    return ComposerScope(wire["projectId"], wire["sessionId"])


def create(sources, entry_type):
    module_name, _, class_name = entry_type.rpartition(".")
    sys.path.insert(0, sources)
    entry = getattr(importlib.import_module(module_name), class_name, None)
    if entry is None:
        raise LookupError(f"The entry type {entry_type} does not exist.")
    if not isinstance(entry, type) or not issubclass(entry, AgentExtension) or entry is AgentExtension:
        raise TypeError(f"The entry type {entry_type} must be a subclass of AgentExtension.")
    return entry()


def fail(connection, error):
    traceback.print_exception(type(error), error, error.__traceback__)
    connection.notify("loadFailed", {"stage": "load", "message": f"{type(error).__name__}: {error}", "diagnostics": []})
    return FAILED


def main(arguments):
    if len(arguments) != 3:
        print("Usage: python -m taldenix_agent <extension folder> <source folder> <entry type>", file=sys.stderr)
        return USAGE
    folder, sources, entry_type = arguments
    # The protocol keeps the original stdout; anything the extension prints goes to stderr, which
    # the host logs.
    protocol = os.fdopen(os.dup(1), "wb", buffering=0)
    os.dup2(2, 1)
    sys.stdout = sys.stderr
    runtime = Runtime()
    connection = Connection(sys.stdin.fileno(), protocol, runtime)
    connection.start()
    try:
        try:
            extension = create(os.path.join(folder, sources), entry_type)
        except Exception as error:
            return fail(connection, error)
        try:
            handshake = connection.invoke("initialize", {"apiVersion": API_VERSION,
                                                         "sdk": {"name": __package__, "version": __version__}})
        except RpcError as error:
            print(f"The application refused the handshake: {error}", file=sys.stderr)
            return FAILED
        runtime.extension_id = handshake["extension"]["id"]
        extension._bind(ExtensionContext(handshake, connection, runtime))
        # Set only after binding, so a shutdown arriving earlier skips on_shutdown.
        runtime.extension = extension
        try:
            extension.on_load()
        except Exception as error:
            return fail(connection, error)
        connection.notify("initialized")
        runtime.ended.wait()
        return EXITED if runtime.exited.is_set() else FAILED
    except ConnectionError:
        return FAILED


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
