/* Control program for the tests: the shared library that PLCLoader and NativeLoader load. */
void initialize(unsigned char* di, unsigned char* coil, unsigned short* ir, unsigned short* hr, double* genr)
{
    hr[10] = 7;
}

void execStep(unsigned char* di, unsigned char* coil, unsigned short* ir, unsigned short* hr, double* genr)
{
    hr[1] = hr[0] * 2;
    ir[0] = hr[0];
}

void getRequiredReadRegisters(unsigned char* di, unsigned char* coil, unsigned char* ir, unsigned char* hr, unsigned char* genr)
{
    hr[0] = 1;
}

void getRequiredWriteRegisters(unsigned char* di, unsigned char* coil, unsigned char* ir, unsigned char* hr, unsigned char* genr)
{
    hr[1] = 1;
    ir[0] = 1;
}
