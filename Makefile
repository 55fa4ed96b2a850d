bin/find-installed-app.exe: src/find-installed-app.cs
	mkdir -p bin
	mcs -out:bin/find-installed-app.exe -r:System.Web.Extensions src/find-installed-app.cs

test: bin/find-installed-app.exe
	bash tests/run.sh

.PHONY: test
