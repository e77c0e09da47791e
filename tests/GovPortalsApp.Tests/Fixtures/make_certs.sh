#!/usr/bin/env bash
# Makes the certificate fixtures with openssl: a test CA whose name holds "ГосСУОК", a valid key
# with the УНП attribute (user.cer), an expired one (expired.cer) and a key of another issuer (other.cer).
set -e
cd "$(dirname "$0")"
w=$(mktemp -d)
cat > "$w/ca.cnf" <<CNF
oid_section=new_oids
[new_oids]
byUnp=1.2.112.1.2.1.1.1.1.2
[req]
distinguished_name=dn
string_mask=utf8only
utf8=yes
prompt=no
[dn]
C=BY
O=ООО «Ромашка»
title=Директор
SN=Иванов
name=Иван Иванович
byUnp=191234567
[ca]
default_ca=tca
[tca]
database=$w/index.txt
serial=$w/serial
new_certs_dir=$w
certificate=$w/ca.pem
private_key=$w/ca.key
default_md=sha256
policy=any
preserve=yes
unique_subject=no
utf8=yes
string_mask=utf8only
[any]
C=optional
O=optional
title=optional
SN=optional
name=optional
byUnp=optional
CNF
touch "$w/index.txt"; echo 01 > "$w/serial"
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$w/ca.key" -out "$w/ca.pem" -days 7300 -utf8 -subj "/C=BY/O=РУЦ ГосСУОК/CN=Тестовый УЦ ГосСУОК"
openssl req -new -newkey rsa:2048 -nodes -keyout "$w/user.key" -out "$w/user.csr" -config "$w/ca.cnf"
openssl ca -batch -config "$w/ca.cnf" -in "$w/user.csr" -out "$w/user.pem" -startdate 20240101000000Z -enddate 20440101000000Z -notext
openssl ca -batch -config "$w/ca.cnf" -in "$w/user.csr" -out "$w/expired.pem" -startdate 20200101000000Z -enddate 20210101000000Z -notext
openssl req -x509 -key "$w/user.key" -out "$w/other.pem" -days 7300 -utf8 -subj "/C=BY/O=ООО Чужой/CN=Посторонний УЦ"
for f in user expired other; do openssl x509 -in "$w/$f.pem" -outform DER -out "$f.cer"; done
rm -rf "$w"
