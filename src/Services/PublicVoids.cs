/*
 * Works out the next bookable start time for a service and lets the user take or pick a photo.
 * AnalisarData runs three checks in a fixed order: the allowed weekdays, then excluded days and
 * periods, then clashes with existing bookings and working hours. Each check either returns its
 * input unchanged or returns a later candidate time. Each check runs once on the result of the one
 * before it, so a time moved by a later check is not checked again by an earlier one. The photo
 * method is separate from the scheduling code and shares no state with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ZALVEBEX.Models;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace ZALVEBEX.Services
{
    public class PublicVoids
    {


        /// <summary>
        /// The result is either dataTeste unchanged or one later candidate. For example, Saturday
        /// 10:00 with weekdays only becomes Monday 00:00, and the two later checks then run on that
        /// Monday time.
        /// </summary>
        public static DateTime AnalisarData(DateTime dataTeste, List<MatchServiceModel> listMatches, List<DateTime[]> listPeriod, ServiceModel service, int tempoIndex)
        {
            var timecheck = VerificarSeEhDiaCadastrado(dataTeste, service.DispDiasIndex);
            var timeCheckPeriod = VerificarSeEhDiaExcluido(timecheck, listPeriod, tempoIndex, service.DiasExcluidos);
            return VerificarSeEhHorarioVago(listMatches, timeCheckPeriod, tempoIndex, service.DispHoraIndex);
        }
        /// <summary>
        /// An overlap with a booking moves the start only 5 minutes at a time, so one call does not
        /// find the next free slot.
        /// </summary>
        private static DateTime VerificarSeEhHorarioVago(List<MatchServiceModel> list, DateTime datatest, int tempoAtendIndx, int DispHoraIndex)
        {
            // Only bookings still to come, scheduled or rescheduled (entries 0 and 2 of
            // LISTA_STATUS_MATCHSERVICE), can clash; all other statuses are ignored.
            list = list.Where(c => c.Status == Constants.LISTA_STATUS_MATCHSERVICE[0]
                                 || c.Status == Constants.LISTA_STATUS_MATCHSERVICE[2]).ToList();

            // The service length comes from tempoAtendIndx: 0 gives 10 min, 1 gives 30, 2 gives 60
            // and 3 gives 90. Any other index gives 0 minutes, so the slot has no length.
            int min = 0;
            if (tempoAtendIndx == 0)
            {
                min = 10;
            }
            if (tempoAtendIndx == 1)
            {
                min = 30;
            }
            if (tempoAtendIndx == 2)
            {
                min = 60;
            }
            if (tempoAtendIndx == 3)
            {
                min = 90;
            }

            // With DispHoraIndex 0 there are no working hours, and only booking clashes are
            // tested.
            if (DispHoraIndex == 0)
            {
                var Datafim = datatest.AddMinutes(min);
                for (int i = 0; i < list.Count; i++)
                {
                    // Slots are treated as half-open, so a booking ending exactly at datatest, or
                    // starting exactly at Datafim, is no clash.
                    if (datatest < list[i].DataFimParaAtend && Datafim > list[i].DataIniParaAtend)
                        return datatest.AddMinutes(5);

                }

            }
            else
            {
                // Any other DispHoraIndex keeps starts within 8–12 and 14–18, and the minutes are
                // kept. E.g. 6:40 becomes 8:40, 19:15 becomes next day 8:15, and 12:20 becomes
                // 14:20. After one of these moves the hour is 8 or 14, so the next two conditions
                // no longer match.
                if (datatest.Hour >= 0 && datatest.Hour < 8)
                {
                    datatest = datatest.AddHours(8 - datatest.Hour);
                }
                if (datatest.Hour >= 18 && datatest.Hour <= 24)
                {
                    datatest = datatest.AddHours(24 - datatest.Hour + 8);
                }
                if (datatest.Hour >= 12 && datatest.Hour < 14)
                {
                    datatest = datatest.AddHours(14 - datatest.Hour);
                }

                var Datafim = datatest.AddMinutes(min);

                // When the end falls in the lunch break (an end at 12:00 sharp is fine), the start
                // moves to the full hour that is (14 − end hour) hours later. E.g. start 11:30 with
                // 60 min ends 12:30, so the start becomes 13:00.
                if (Datafim.TimeOfDay > TimeSpan.FromHours(12) && Datafim.Hour < 14)
                {
                    var dat2 = datatest.AddHours(14 - Datafim.Hour);
                    dat2 = dat2.AddMinutes(-datatest.Minute);
                    return dat2;
                }

                // When the end is after 18:00 (18:00 sharp is fine), the start moves by (24 − end
                // hour + 8) hours with its minutes removed. E.g. start 17:30 with 60 min ends 18:30,
                // so the start becomes 17:00 + 14h = next day 7:00.
                if (Datafim.TimeOfDay > TimeSpan.FromHours(18))
                {
                    var dat2 = datatest.AddHours(24 - Datafim.Hour + 8);
                    dat2 = dat2.AddMinutes(-datatest.Minute);
                    return dat2;
                }


                // This is the same clash test as the no-hours branch, applied only after the start
                // and end fit within working hours.
                for (int i = 0; i < list.Count; i++)
                {
                    if (datatest < list[i].DataFimParaAtend && Datafim > list[i].DataIniParaAtend)
                        return datatest.AddMinutes(5);

                }



            }



            // Reaching here means no working-hour rule and no booking moved the time.
            return datatest;
        }
        /// <summary>
        /// Excluded whole days are checked before the excluded periods. A match in either moves the
        /// candidate to the start of the next day.
        /// </summary>
        private static DateTime VerificarSeEhDiaExcluido(DateTime datateste, List<DateTime[]> listPeriod, int tempoAtendIndx, DateTime[] diasExcluidos)
        {
            int min = 0;
            if (tempoAtendIndx == 0)
            {
                min = 10;
            }
            if (tempoAtendIndx == 1)
            {
                min = 30;
            }
            if (tempoAtendIndx == 2)
            {
                min = 60;
            }
            if (tempoAtendIndx == 3)
            {
                min = 90;
            }
            // Datafim uses the same index-to-minutes mapping as the booking check, so a period
            // counts as hit when it overlaps the whole service span.
            var Datafim = datateste.AddMinutes(min);
            for (int i = 0; i < diasExcluidos.Count(); i++)
            {
                // An excluded day is a whole date, picked in a DatePicker.
                if (datateste.Date == diasExcluidos[i].Date)
                {
                    // Subtracting the hour and minute gives next-day midnight, but seconds are
                    // kept. E.g. 15:42 becomes next day 00:00.
                    var dat = datateste.AddDays(1);
                    dat = dat.AddHours(-datateste.Hour);
                    return dat.AddMinutes(-datateste.Minute);

                }
            }
            // Each entry is read as [0] = period start and [1] = period end, and uses the same
            // half-open overlap test as bookings.
            for (int i = 0; i < listPeriod.Count; i++)
            {
                if (datateste < listPeriod[i][1] && Datafim > listPeriod[i][0])
                {
                    var dat = datateste.AddDays(1);
                    dat = dat.AddHours(-datateste.Hour);
                    return dat.AddMinutes(-datateste.Minute);
                }
            }
            return datateste;
        }
        /// <summary>
        /// With dispDiasIndex 1 only non-holiday weekdays are allowed. With 2 only weekends and
        /// holidays are allowed. Any other value allows every day.
        /// </summary>
        private static DateTime VerificarSeEhDiaCadastrado(DateTime datateste, int dispDiasIndex)
        {
            if (dispDiasIndex == 1)
            {
                string dia = datateste.DayOfWeek.ToString();
                if (dia == "Saturday" || dia == "Sábado")
                {
                    // Saturday jumps two days to Monday 00:00. Whether that Monday is a holiday is
                    // not checked here.
                    var dat = datateste.AddDays(2);
                    dat = dat.AddHours(-datateste.Hour);
                    return dat.AddMinutes(-datateste.Minute);

                }
                if (dia == "Sunday" || dia == "Domingo")
                {
                    var dat = datateste.AddDays(1);
                    dat = dat.AddHours(-datateste.Hour);
                    return dat.AddMinutes(-datateste.Minute);
                }
                // A holiday that falls on a weekday moves to the start of the next day.
                if (Constants.SeEsseDiaEhFeriado(datateste))
                {
                    var dat = datateste.AddDays(1);
                    dat = dat.AddHours(-datateste.Hour);
                    return dat.AddMinutes(-datateste.Minute);
                }
            }
            else if (dispDiasIndex == 2)
            {
                string dia = datateste.DayOfWeek.ToString();
                if (dia != "Saturday" && dia != "Sábado"
                 && dia != "Sunday" && dia != "Domingo"
                 && !Constants.SeEsseDiaEhFeriado(datateste))
                {
                    // A plain weekday is not allowed under index 2, so the candidate moves to the
                    // start of the next day. This repeats one day per call until a weekend or
                    // holiday is reached.
                    var dat = datateste.AddDays(1);
                    dat = dat.AddHours(-datateste.Hour);
                    return dat.AddMinutes(-datateste.Minute);
                }


            }



            return datateste;
        }



        /// <summary>
        /// Set chcSource to true to use the camera, or false to pick from the gallery. The method
        /// returns null when the chosen source isn't supported or no file comes back.
        /// </summary>
        public async Task<MediaFile> TakeOrPickPhoto(bool chcSource)
        {
            // Initialize is awaited before the support flags are read, because those flags depend
            // on the plugin being set up.
            await CrossMedia.Current.Initialize();

            if (chcSource)
            {
                // The camera path needs both photo support and an available camera. If either is
                // missing, the method falls through to the final null.
                if (CrossMedia.Current.IsTakePhotoSupported && CrossMedia.Current.IsCameraAvailable)
                {
                    // The photo is kept at full size but saved at compression quality 20. It is
                    // not saved to the album, and cropping is allowed.
                    MediaFile file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                    {
                        SaveToAlbum = false,
                        AllowCropping = true,
                        CompressionQuality = 20,
                        PhotoSize = PhotoSize.Full
                    });
                    if (file != null)
                    {
                        return file;

                    }
                    else
                    {
                        return null;
                    }

                }

            }
            else
            {
                if (CrossMedia.Current.IsPickPhotoSupported)
                {
                    MediaFile file = await CrossMedia.Current.PickPhotoAsync();
                    if (file != null)
                    {
                        return file;

                    }
                    else
                    {
                        return null;
                    }

                }

            }
            // This is reached only when the selected source isn't supported.
            return null;
        }


    }
}
