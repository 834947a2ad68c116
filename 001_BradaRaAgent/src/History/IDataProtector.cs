/*
 * Protects plain bytes and restores them; Unprotect takes what Protect returned.
 */
namespace BradaRa.Agent.History;

public interface IDataProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] cipher);
}
