#!/usr/bin/env python3
"""Stand-in for an AI model service: the OpenAI Responses API, which cannot be reached here.

It listens on 127.0.0.1 and answers the create-response call (POST .../responses) in the API's
JSON shape. The answer is computed from the request and valid against the JSON schema the request
carries: for a Syravel run plan, a plan titled after the goal that types the goal's text; for a
Syravel workflow plan, one Action step doing the same; anything else gets an error response. A
request without a bearer key gets 401.

Usage: python3 server.py [PORT]   (0 or none: a free port; the port is printed on the first line)
"""
import json
import re
import sys
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def request_text(body):
    """The text parts of the request's input, joined."""
    items = body.get("input")
    if isinstance(items, str):
        return items
    parts = []
    for item in items or []:
        content = item.get("content")
        if isinstance(content, str):
            parts.append(content)
        for part in content if isinstance(content, list) else []:
            if part.get("type") == "input_text":
                parts.append(part.get("text", ""))
    return "\n".join(parts)


def typed_text(goal):
    """'type hello into notepad' types 'hello'; any other goal types the goal itself."""
    match = re.match(r"\s*type\s+(.+?)(?:\s+into\s+.+)?\s*$", goal, re.IGNORECASE)
    return match.group(1).strip("\"'") if match else goal


def action(goal):
    return {"type": "TypeText", "x": 0, "y": 0, "text": typed_text(goal), "delaySeconds": 0.1, "repeatCount": 1}


def answer(schema_name, goal):
    reason = f"Types the text the goal asks for: {goal}"
    title = goal[:120]
    if schema_name == "syravel_run_plan":
        return {"title": title, "actions": [dict(action(goal), reason=reason)]}
    if schema_name == "syravel_workflow_plan":
        step = {"name": "Type text", "kind": "Action", "action": action(goal), "variableName": "", "value": "",
                "condition": None, "thenSteps": [], "elseSteps": [], "body": [], "flowId": "", "maxIterations": 1,
                "reason": reason}
        return {"title": title, "summary": f"One step that {reason[0].lower()}{reason[1:]}", "variables": [], "steps": [step]}
    return None


class Handler(BaseHTTPRequestHandler):
    def send_json(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, message, kind):
        self.send_json(status, {"error": {"message": message, "type": kind, "param": None, "code": None}})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        if not self.path.rstrip("/").endswith("/responses"):
            return self.error(404, f"Unknown path {self.path}.", "invalid_request_error")
        if not re.match(r"Bearer\s+\S+", self.headers.get("Authorization", "")):
            return self.error(401, "No API key was sent.", "invalid_request_error")
        text_format = (body.get("text") or {}).get("format") or {}
        goal = next((line[len("Goal:"):].strip() for line in request_text(body).splitlines() if line.startswith("Goal:")), "")
        output = answer(text_format.get("name"), goal) if goal else None
        if output is None:
            return self.error(400, "This stand-in answers only Syravel run and workflow plans.", "invalid_request_error")
        self.send_json(200, {
            "id": "resp_" + uuid.uuid4().hex,
            "object": "response",
            "created_at": int(time.time()),
            "status": "completed",
            "model": body.get("model", ""),
            "output": [{
                "type": "message",
                "id": "msg_" + uuid.uuid4().hex,
                "status": "completed",
                "role": "assistant",
                "content": [{"type": "output_text", "text": json.dumps(output), "annotations": []}],
            }],
        })

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
