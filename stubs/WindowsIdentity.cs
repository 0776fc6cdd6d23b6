// Stand-in for Windows' System.Security.Principal.WindowsIdentity: the current user's name only, as DOMAIN\user.
namespace System.Security.Principal
{
	internal sealed class WindowsIdentity
	{
		public string Name { get; private init; } = "";

		public static WindowsIdentity GetCurrent()
		{
			return new WindowsIdentity() { Name = $"{Environment.UserDomainName}\\{Environment.UserName}" };
		}
	}
}
