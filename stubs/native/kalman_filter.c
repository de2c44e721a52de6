/*
 * Stand-in for the sensor maker's kalman_filter.dll, written from its caller (KalmanFiltering).
 * One scalar Kalman filter a pixel, tuned by the process noise Q, the measurement noise R and the
 * initial estimate error named in KalmanFiltering.cs.
 */
#include <stdlib.h>

#define PROCESS_NOISE_Q 1.0
#define MEASUREMENT_NOISE_R 100.0
#define ESTIMATE_INITIAL_ERROR 100.0

typedef struct
{
    int size;
    double *estimate;
    double *estimate_error;
    unsigned char *started;
} Kalman;

void *MakeInstance(void)
{
    return calloc(1, sizeof(Kalman));
}

void Kalman_init(Kalman *kalman, unsigned short size)
{
    free(kalman->estimate);
    free(kalman->estimate_error);
    free(kalman->started);

    kalman->size = size;
    kalman->estimate = calloc(size, sizeof(double));
    kalman->estimate_error = calloc(size, sizeof(double));
    kalman->started = calloc(size, sizeof(unsigned char));
}

/* restart the pixel at the raw value */
void Kalman_reinit(Kalman *kalman, short index, short raw_data)
{
    if (index < 0 || index >= kalman->size)
    {
        return;
    }

    kalman->estimate[index] = raw_data;
    kalman->estimate_error[index] = ESTIMATE_INITIAL_ERROR;
    kalman->started[index] = 1;
}

/* update the pixel with the measurement and return its estimate */
int Kalman_Run(Kalman *kalman, short data, short index)
{
    double gain;

    if (index < 0 || index >= kalman->size)
    {
        return data;
    }

    if (!kalman->started[index])
    {
        Kalman_reinit(kalman, index, data);
        return data;
    }

    kalman->estimate_error[index] += PROCESS_NOISE_Q;
    gain = kalman->estimate_error[index] / (kalman->estimate_error[index] + MEASUREMENT_NOISE_R);
    kalman->estimate[index] += gain * (data - kalman->estimate[index]);
    kalman->estimate_error[index] *= (1.0 - gain);

    return (int)(kalman->estimate[index] + 0.5);
}
