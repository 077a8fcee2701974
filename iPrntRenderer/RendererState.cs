/*
 * Three states used with renderers: not yet created, active, inactive.
 */
namespace iPrntRenderer
{
    public enum RendererState { PRE_CREATION, ACTIVE, INACTIVE };
}
