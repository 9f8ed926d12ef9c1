# Shared by the command stand-ins beside this file: the web server state file that the
# Microsoft.Web.Administration stand-in keeps (IIS_STATE_FILE, or <temp>/iis-standin/applicationHost.xml;
# a missing file is a fresh IIS install, as in the assembly stand-in).
import os
import xml.etree.ElementTree as ET

DEFAULT_STATE = (
    '<webServer>'
    '<applicationPools><applicationPoolDefaults idleTimeout="00:20:00" />'
    '<add name="DefaultAppPool" identityType="ApplicationPoolIdentity" idleTimeout="00:20:00" /></applicationPools>'
    '<sites><site name="Default Web Site" id="1" physicalPath="%SystemDrive%\\inetpub\\wwwroot" applicationPool="DefaultAppPool" state="Started">'
    '<binding protocol="http" bindingInformation="*:80:" /></site></sites>'
    '<sslCertificates /><features /></webServer>')


def path():
    return os.environ.get('IIS_STATE_FILE') or os.path.join(os.environ.get('TMPDIR') or '/tmp', 'iis-standin', 'applicationHost.xml')


def load():
    if os.path.exists(path()):
        return ET.parse(path()).getroot()
    return ET.fromstring(DEFAULT_STATE)


def save(root):
    os.makedirs(os.path.dirname(os.path.abspath(path())), exist_ok=True)
    ET.ElementTree(root).write(path(), encoding='utf-8', xml_declaration=True)
