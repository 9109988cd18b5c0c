-- DSP-IR: examinari si kerma insumata pe modalitate si grupa de varsta intre @startDate si @endDate (12 randuri, ordinea celulelor CellsDose 31-42); prima linie nu se citeste
SELECT m.modalitate AS "Modalitate", g.grupa AS "Grupa de Varsta", count(e.exp_id) AS "Numar Examinari",
  sum(e.kerma) AS "Kerma (mGy pentru IOSensor, Gy × cm² pentru restul)"
FROM (VALUES (1, 'IOSensor'), (2, 'Panoramic'), (3, 'CBCT')) m(nr, modalitate)
CROSS JOIN (VALUES (1, '0-1', 0, 1), (2, '1-5', 1, 5), (3, '5-15', 5, 15), (4, '>15', 15, 999)) g(nr, grupa, de_la, pana_la)
LEFT JOIN (exposure e JOIN patient p ON p.pat_id = e.pat_id)
  ON e.modality = m.modalitate AND e.exp_date::date BETWEEN @startDate AND @endDate
  AND date_part('year', age(e.exp_date, p.pat_birth_date)) >= g.de_la AND date_part('year', age(e.exp_date, p.pat_birth_date)) < g.pana_la
GROUP BY m.nr, m.modalitate, g.nr, g.grupa
ORDER BY m.nr, g.nr
