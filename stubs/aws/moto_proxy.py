# AWS stand-in: starts moto's HTTPS-intercepting proxy (moto 5.2.1, preinstalled with the
# machine's python3), which does the EC2 and S3 work for the SDK's real endpoint calls. Before it
# starts it supplies what moto's proxy needs here and does not get:
# - the `multipart` module that moto_proxy imports for S3 browser-form uploads (not installed);
# - DetachVolume with a volume id alone (EC2 detaches it from the instance it is attached to);
# - GetPasswordData for a Windows instance: a password encrypted with the public key of the
#   instance's key pair (RSA, PKCS#1 v1.5, base64), the same on every call for that instance.
#   usage: python3 moto_proxy.py [-p PORT]   (default port: MOTO_PROXY_PORT or 5005)
import base64
import email.parser
import email.policy
import io
import secrets
import sys
import types

from cryptography.hazmat.primitives import serialization
from cryptography.hazmat.primitives.asymmetric import padding


class _Part:
    def __init__(self, name, data):
        self.name = name
        self.file = io.BytesIO(data)


class _MultipartParser:
    """multipart/form-data body split into named parts, as moto_proxy reads them."""

    def __init__(self, stream, boundary):
        head = b"Content-Type: multipart/form-data; boundary=" + boundary.encode() + b"\r\n\r\n"
        self.message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + stream.read())

    def parts(self):
        for part in self.message.iter_parts():
            yield _Part(part.get_param("name", header="content-disposition"), part.get_payload(decode=True) or b"")


sys.modules["multipart"] = types.SimpleNamespace(MultipartParser=_MultipartParser)

from moto.ec2.models.elastic_block_store import EBSBackend  # noqa: E402
from moto.ec2.models.windows import WindowsBackend  # noqa: E402
from moto.proxy import main  # noqa: E402

_detach_volume = EBSBackend.detach_volume


def detach_volume(self, volume_id, instance_id, device_path):
    volume = self.get_volume(volume_id)
    if not instance_id and volume.attachment:
        instance_id = volume.attachment.instance.id
    return _detach_volume(self, volume_id, instance_id, device_path)


_password_data = {}


def get_password_data(self, instance_id):
    instance = self.get_instance(instance_id)
    if instance.platform != "windows" or instance.key_name not in self.key_pairs:
        return ""
    if instance_id not in _password_data:
        key = serialization.load_pem_private_key(self.key_pairs[instance.key_name].material, None)
        encrypted = key.public_key().encrypt(secrets.token_urlsafe(12).encode(), padding.PKCS1v15())
        _password_data[instance_id] = base64.b64encode(encrypted).decode()
    return _password_data[instance_id]


EBSBackend.detach_volume = detach_volume
WindowsBackend.get_password_data = get_password_data

if __name__ == "__main__":
    main()
