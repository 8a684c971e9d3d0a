/* Stands in for user32.dll's SystemParametersInfo, as FennecView declares it: the one setting asked
   for is SPI_GETSCREENREADER, and no screen reader runs here. Any other setting is refused. */
int SystemParametersInfo(unsigned action, unsigned param, int *value, unsigned winini)
{
    (void)param; (void)winini;
    if (action != 0x0046 /* SPI_GETSCREENREADER */ || !value) return 0;
    *value = 0;
    return 1;
}
