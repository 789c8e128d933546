internal sealed class Reserved
{
}
