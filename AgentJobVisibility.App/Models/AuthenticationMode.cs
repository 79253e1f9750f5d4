/*
 * Lists the five authentication modes a connection can be set to.
 */
namespace AgentJobVisibility.App.Models;

public enum AuthenticationMode
{
    Windows,
    SqlServer,
    EntraInteractive,
    EntraIntegrated,
    EntraDefault,
}
