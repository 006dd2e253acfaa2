bin/Flash.dll: src/FlashFileUploadHandler.cs
	mkdir -p bin
	mcs -target:library -out:$@ -r:System.Web -r:System.Drawing $<

run: bin/Flash.dll
	fastcgi-mono-server4 /applications=/:$(CURDIR) /socket=tcp:127.0.0.1:9000 & \
	trap "kill $$!" EXIT; nginx -p $(CURDIR) -c nginx.conf

test: bin/Flash.dll
	bash tests/run

.PHONY: run test
