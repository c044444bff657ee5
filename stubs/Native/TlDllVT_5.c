/*
 * Stands in for the native library TlDllVT_5.dll, which can't be had here; CyclopsCalibrationTask calls its
 * TLFindFPCPoints. The build (Stubs.csproj) compiles it with the machine's C compiler into the shared library
 * libTlDllVT_5.so beside the program: asked for "TlDllVT_5.dll", Mono also probes the assembly's folder for
 * "lib" + the name without ".dll" + ".so".
 */

typedef struct
{
    float x, y;
} fpoint_t;

/*
 * The calibration's FROM points for the fixed TO points: fits by least squares the affine transform that maps the
 * observed camera points (observedTo, where the points really were) onto the observed touch points (observedFrom,
 * where the board sensed them), and maps the fixed points (fixedTo) through it into outFrom.
 */
void TLFindFPCPoints(const fpoint_t *observedFrom, const fpoint_t *observedTo, const fpoint_t *fixedTo,
                     unsigned char numPoints, fpoint_t *outFrom)
{
    double meanToX = 0, meanToY = 0, meanFromX = 0, meanFromY = 0;
    double suu = 0, suv = 0, svv = 0, sux = 0, svx = 0, suy = 0, svy = 0;
    double det, ax, bx, ay, by;
    int i;

    for (i = 0; i < numPoints; i++)
    {
        meanToX += observedTo[i].x / numPoints;
        meanToY += observedTo[i].y / numPoints;
        meanFromX += observedFrom[i].x / numPoints;
        meanFromY += observedFrom[i].y / numPoints;
    }
    /* Normal equations of the centred points: from - meanFrom = A (to - meanTo). */
    for (i = 0; i < numPoints; i++)
    {
        double u = observedTo[i].x - meanToX, v = observedTo[i].y - meanToY;
        double x = observedFrom[i].x - meanFromX, y = observedFrom[i].y - meanFromY;
        suu += u * u;
        suv += u * v;
        svv += v * v;
        sux += u * x;
        svx += v * x;
        suy += u * y;
        svy += v * y;
    }
    det = suu * svv - suv * suv;
    ax = (sux * svv - svx * suv) / det;
    bx = (svx * suu - sux * suv) / det;
    ay = (suy * svv - svy * suv) / det;
    by = (svy * suu - suy * suv) / det;
    for (i = 0; i < numPoints; i++)
    {
        double u = fixedTo[i].x - meanToX, v = fixedTo[i].y - meanToY;
        outFrom[i].x = (float)(meanFromX + ax * u + bx * v);
        outFrom[i].y = (float)(meanFromY + ay * u + by * v);
    }
}
