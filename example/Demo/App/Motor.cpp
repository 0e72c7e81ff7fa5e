#include "Motor.h"

void Motor::start()
{
}
