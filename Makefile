# Builds the stand-ins and the program, runs the tests and starts the program.
OUT := $(CURDIR)/stubs/bin
RUN_ENV := MONO_IOMAP=all LD_PRELOAD=$(OUT)/libptyserial.so LD_LIBRARY_PATH=$(OUT)

.PHONY: all stubs build test run

all: build

stubs: $(OUT)/libptyserial.so $(OUT)/libhid.so

$(OUT)/libptyserial.so: stubs/serial/ptyserial.c
	mkdir -p $(OUT)
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

$(OUT)/libhid.so: stubs/win32/win32.c
	mkdir -p $(OUT)
	gcc -shared -fPIC -O2 -Wall -o $(OUT)/libwin32.so $< -lpthread
	for n in hid setupapi kernel32 user32; do ln -sf libwin32.so $(OUT)/lib$$n.so; done

build: stubs
	dotnet build MelreRen.slnx

test: build
	MONO_REGISTRY_PATH=$(CURDIR)/tests/bin/registry $(RUN_ENV) dotnet test MelreRen.slnx --no-build

run: build
	$(RUN_ENV) mono src/bin/Debug/net48/MelreRen.exe $(ARGS)
