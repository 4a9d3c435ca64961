namespace WELBEZO.Boot.Services.Traffics;
