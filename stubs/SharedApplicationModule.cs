/*
 * Stand-in for the shared application module of the larger program that loads this module. Nothing
 * of it is called here: it only lets the DependsOn list resolve.
 */
using Volo.Abp.Modularity;

namespace Melteria.Shared;

public class SharedApplicationModule : AbpModule
{
}
