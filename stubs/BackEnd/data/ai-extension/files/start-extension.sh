#!/bin/sh
# Launcher of the AI extension served by the stand-in back end.
PORT="${DESKTOP_PORT:-13000}"
echo "AI extension 1.0.0 ready for the desktop on port $PORT"
