/*
 * Stand-in for the sensor maker's RenvitraParser.dll, written from its caller (DistanceProcessor).
 * RenvitraParser(buffer, byte) is called once for each received byte. It keeps the packet in the
 * buffer from index 0: 0x5A 0x77 0xFF, payload length LSB and MSB, the payload (its header first),
 * then the checksum, the XOR of the length and payload bytes. It returns the payload header when a
 * whole packet with a right checksum has arrived, else 0.
 */
#define BUFFER_SIZE 25000
#define FRAME_SIZE 6 /* 3 header bytes, 2 length bytes, 1 checksum byte */

static const unsigned char header[3] = { 0x5A, 0x77, 0xFF };
static int position = 0;
static int payload_length = 0;
static unsigned char checksum = 0;

unsigned char RenvitraParser(unsigned char *buffer, unsigned char data)
{
    if (position < 3)
    {
        if (data == header[position])
        {
            buffer[position++] = data;
        }
        else
        {
            /* a wrong header byte starts the search again */
            position = 0;
            if (data == header[0])
            {
                buffer[position++] = data;
            }
        }
        return 0;
    }

    buffer[position++] = data;

    if (position == 4)
    {
        checksum = data;
        return 0;
    }

    if (position == 5)
    {
        checksum ^= data;
        payload_length = buffer[3] | (buffer[4] << 8);

        /* a length that does not fit the buffer is dropped */
        if (payload_length == 0 || payload_length + FRAME_SIZE > BUFFER_SIZE)
        {
            position = 0;
        }
        return 0;
    }

    if (position < payload_length + FRAME_SIZE)
    {
        checksum ^= data;
        return 0;
    }

    /* the checksum byte ends the packet */
    position = 0;
    return (checksum == data) ? buffer[5] : 0;
}
