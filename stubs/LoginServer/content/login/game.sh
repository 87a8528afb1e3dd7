#!/bin/sh
# Stand-in for the game: says that it started.
echo "Pwn Adventure 3 started."
