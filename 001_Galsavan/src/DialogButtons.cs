namespace Galsavan
{
}
