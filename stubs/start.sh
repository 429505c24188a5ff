#!/bin/bash
# Sets up the stand-ins that AddTable needs, skipping each step that is already done: Kerberos
# sign-in (a local MIT KDC standing in for Windows sign-in), the name bism for this machine, and
# the SQL Server stand-in on port 1433.
set -e
cd "$(dirname "$0")"
REALM=AMO.LOCAL

if ! command -v krb5kdc >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user >/dev/null
fi
if ! grep -q "default_realm = $REALM" /etc/krb5.conf 2>/dev/null; then
    cat > /etc/krb5.conf <<CONF
[libdefaults]
    default_realm = $REALM
    dns_lookup_kdc = false
    dns_lookup_realm = false
    rdns = false
[realms]
    $REALM = {
        kdc = 127.0.0.1
    }
CONF
fi
if [ ! -e /var/lib/krb5kdc/principal ]; then
    kdb5_util create -s -r $REALM -P stand-in-master >/dev/null
    kadmin.local -q "addprinc -pw stand-in-user amo" >/dev/null 2>&1
    kadmin.local -q "addprinc -randkey MSSQLSvc/bism" >/dev/null 2>&1
fi
pgrep -x krb5kdc >/dev/null || krb5kdc -r $REALM
klist -s || echo stand-in-user | kinit amo >/dev/null
grep -q ' bism$' /etc/hosts || echo '127.0.0.1 bism' >> /etc/hosts

listening() { (exec 3<>/dev/tcp/127.0.0.1/1433) 2>/dev/null; }
if ! listening; then
    dotnet build SqlServer -v q -nologo
    nohup dotnet SqlServer/bin/Debug/net10.0/SqlServer.dll >/tmp/sqlserver-stand-in.log 2>&1 &
    for i in $(seq 60); do listening && break; sleep 1; done
    listening
fi
