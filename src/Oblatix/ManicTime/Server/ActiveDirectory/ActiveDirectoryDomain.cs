/*
 * Holds an Active Directory domain identified only by its name.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory
{
	public record ActiveDirectoryDomain(string Name);
}
