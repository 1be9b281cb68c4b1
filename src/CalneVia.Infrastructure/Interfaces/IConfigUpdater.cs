/*
 * Contract with one method, UpdateConfigFromTmc, whose result is a string.
 */
namespace CalneVia.Infrastructure.Interfaces;

public interface IConfigUpdater
{
    string UpdateConfigFromTmc();
}
