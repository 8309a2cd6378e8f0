# Builds the launcher and the stand-ins of stubs/, runs the tests, starts the launcher against the server stand-in.
APP = build/app
MODULES = build/modules
PYTHON = /usr/bin/python3
PASSWORD = <sa-password>

all:
	dotnet build src/NexusPrint.csproj -c Release -o $(APP)
	gcc -shared -fPIC -O2 -Wall -o $(APP)/libkernel32.so stubs/kernel32/kernel32.c
	dotnet build stubs/ManageEcrPrint/ManageEcrPrint.csproj -c Release -o $(MODULES)

test: all
	$(PYTHON) -m pytest -v tests

run: all
	$(PYTHON) stubs/sqlserver.py --password '$(PASSWORD)' --browser --module $(MODULES)/ManageEcrPrint.dll 1.0.0.0 49 \
		--module $(MODULES)/EcrPrintCommon.dll 1.0.0.0 50 & server=$$!; trap "kill $$server" EXIT; sleep 1; \
	cd $(APP) && MONO_IOMAP=all mono NexusPrint.exe

.PHONY: all test run
