-- Prosody configuration for the messenger's stand-in XMPP server on this machine.
-- Used by stubs/setup-server.sh; its files live in run/ beside this file.
-- Accounts: prosodyctl --config <absolute path of this file> register <number> 203.0.113.10 <password>

local run = CFG_CONFIGDIR .. "/run"   -- CFG_CONFIGDIR is the folder of this file

data_path = run .. "/prosody"
pidfile = run .. "/prosody/prosody.pid"
log = { info = run .. "/prosody/prosody.log" }

-- One certificate (made by setup-server.sh, signed by our local CA) for every host and port.
ssl = { certificate = run .. "/certs/server.crt", key = run .. "/certs/server.key" }
certificates = run .. "/certs"

modules_enabled = {
	"roster"; "saslauth"; "tls"; "disco"; "posix";
	"pep"; "vcard4"; "vcard_legacy";
	"ping"; "lastactivity"; "offline";
	"bosh"; "http";
}

-- Accounts are made only with prosodyctl (no in-band registration).
allow_registration = false
authentication = "internal_hashed"   -- SASL PLAIN over TLS (and SCRAM) work
c2s_require_encryption = true
modules_disabled = { "s2s" }          -- no federation
c2s_ports = { 5222 }                  -- STARTTLS
c2s_direct_tls_ports = { 5223 }       -- direct TLS

-- HTTP: plain 5280 on loopback only (BOSH at /http-bind), HTTPS 5281 (uploads).
http_ports = { 5280 }
http_interfaces = { "127.0.0.1", "::1" }
https_ports = { 5281 }
http_default_host = "203.0.113.10"
consider_bosh_secure = true
http_max_content_size = 64 * 1024 * 1024

VirtualHost "203.0.113.10"
	-- direct TLS (5223) picks its certificate by SNI, and clients send the server's name, not the IP
	c2s_direct_tls_host = "xmpp.messenger.example"
	-- the components are not subdomains of this host: list them in its disco#items
	disco_items = {
		{ "conference.xmpp.messenger.example", "Channels" };
		{ "upload.xmpp.messenger.example", "File upload" };
	}

-- Channels (XmppClient.MucDomain); any local user may create rooms.
Component "conference.xmpp.messenger.example" "muc"
	restrict_room_creation = false
	-- rooms are listed (disco#items) unless configured hidden: sub-channels are found that way
	muc_room_default_public = true

-- XEP-0363 uploads (mod_http_upload from prosody-modules; it accepts the program's plain PUT).
Component "upload.xmpp.messenger.example" "http_upload"
	http_external_url = "https://upload.xmpp.messenger.example:5281/"
	http_upload_file_size_limit = 50 * 1024 * 1024
	http_upload_expire_after = 60 * 60 * 24 * 30
