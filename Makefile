# Builds the stand-ins and the program, runs the tests and starts the program.
OUT := $(CURDIR)/stubs/bin
RUN_ENV := MONO_IOMAP=all LD_PRELOAD=$(OUT)/libptyserial.so LD_LIBRARY_PATH=$(OUT)

.PHONY: all stubs build test run

all: build

stubs:

build: stubs
	dotnet build MelreRen.slnx

test: build
	$(RUN_ENV) dotnet test MelreRen.slnx --no-build

run: build
	$(RUN_ENV) mono src/bin/Debug/net48/MelreRen.exe $(ARGS)
