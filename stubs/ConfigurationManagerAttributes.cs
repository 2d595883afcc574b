/*
 * Stand-in for the settings attributes class that plugins hand to BepInEx with each setting; the
 * helper library's synchronization reads IsAdminOnly from it.
 */
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
