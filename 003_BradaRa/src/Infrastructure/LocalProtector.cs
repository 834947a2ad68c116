using System.Security.Cryptography;
using BradaRa.Agent;
using BradaRa.Agent.History;

namespace BradaRa.Infrastructure;

/// <summary>Criptografia atualmente instalada: a chave DPAPI do usuário no Windows. Ler o arquivo em outra máquina ou conta não abre nada.</summary>
public sealed class LocalProtector : IDataProtector
{
    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] cipher) => ProtectedData.Unprotect(cipher, null, DataProtectionScope.CurrentUser);
}
