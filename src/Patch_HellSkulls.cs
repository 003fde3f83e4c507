namespace UltraVox
{
}
